using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Interfaces;
using System.Collections.Generic;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Creates a business share on the server for one file and its chosen users, then lets callers
    /// block until the reply or a failure arrives.
    /// </summary>
    public class AddNewBusinessShare : SyncObject, ICompletable
    {
        /// <summary>The default name for logfiles relating to this object.</summary>
        private const string LOGNAME = "AddNewBusinessShare";
        /// <summary>Wait object used to coordinate between threads.</summary>
        private WaitObject _waitEvent;
        /// <summary>Indicates whether the operation was completed successfully.</summary>
        private bool _success = false, _timedout = false;
        /// <summary>Information about the new share</summary>
        private ShareInfo shareinfo;
        /// <summary>List of users emails.</summary>
        private List<AddressBookEntry> privateUsers;

        /// <summary>Gets whether the operation was successful.</summary>
        public bool Success => _success;

        /// <summary>Details of the share</summary>
        public ShareDetails Share { get; private set; }
        /// <summary>Details of the accounts linked to the share</summary>
        public List<Account> Accounts { get; private set; }

        /// <summary>
        /// Constructs an AddNewBusinessShare object, to create a new shared directory access point
        /// </summary>
        /// <param name="usersession">The user session object to work within</param>
        /// <param name="Info">Information about the new share</param>
        /// <param name="Users">The users to share with</param>
        public AddNewBusinessShare(IUserSession usersession, ShareInfo Info, List<AddressBookEntry> Users)
            : base(usersession, Info.FileId) {
            _success = false;
            // The wait object starts unsignalled, so WaitForFinish blocks until Complete is
            // called.
            _waitEvent = new WaitObject(false);
            shareinfo = Info;
            privateUsers = Users;
        }

        /// <summary>Indicates whether or not the task can be requeued.</summary>
        public override bool CanRequeue => false;

        /// <summary>Gets the sync object's upload/download direction.</summary>
        public override SyncDirection Direction => SyncDirection.Up;

        /// <summary>Gets an end-user-viewable display explaining what this operation does.</summary>
        public override string DisplayName => GetResourceString("AddNewShare_DisplayName", "Creating share");

        /// <summary>Gets the message object to be sent to the server.</summary>
        public override Message Message
        {
            get
            {
                // The share info always goes first and the users follow in list order, so two
                // users give three items.
                List<ITransmittable> dataToSend = new List<ITransmittable> { shareinfo };
                dataToSend.AddRange(privateUsers.ToArray());

                return new Message(MessageCode.CreateBusinessShare, dataToSend.ToArray());
            }
        }

        /// <summary>Gets whether the operation timed out or completed normally.</summary>
        public bool TimedOut => _timedout;

        /// <summary>Gets the default log file name.</summary>
        public override string LogName => LOGNAME;

        /// <summary>
        /// Called when the transmission successfully completes.
        /// </summary>
        /// <param name="msg">The message sent back from the server.</param>
        /// <returns>Whether the message handler has consumed this message.</returns>
        public override bool TransmissionComplete(Message msg)
        {
            // The base handler runs before the reply code is inspected.
            base.TransmissionComplete(msg);
            
            // Every branch ends in Complete, so a waiting caller is released whatever code the
            // server returns. Any code other than the two share codes counts as a failure.
            switch (msg.Code) {
                case MessageCode.ShareCreated:
                    return ShareCreated(msg);
                case MessageCode.ShareExists:
                    return ShareExists(msg);
                default:
                    return Error(msg);
            }
        }

        /// <summary>
        /// Called when the transmission fails (times out, fails with an exception, etc).
        /// </summary>
        /// <param name="reason">Indicator as to the reason for failure.</param>
        /// <param name="message">More information about why the communication failed.</param>
        /// <param name="ThrowException">Whether a ThrowableException should be thrown
        /// after the failure occurs.</param>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            // Completing here as well keeps WaitForFinish from blocking forever after a transport
            // failure.
            _success = false;
            Complete();
        }


        #region Private Methods

        private bool ShareCreated(Message msg)
        {
            // The reply carries the share first and the linked accounts after it, so four items
            // give one share and three accounts.
            Share = new ShareDetails(msg.Data[0]);

            Accounts = new List<Account>();
            for (int i = 1; i < msg.Data.Length; i++)
                Accounts.Add(new Account(msg.Data[i]));

            // If no local metadata is found for the file, the share is still reported as
            // successful, but the file is not marked as shared.
            GardaliaFileData file = _usersession.MetadataHandler.LoadFileData(Share.FileId);
            if (file != null)
            {
                file.ShareId = Share.ShareID;
                file.ShareType = Share.ShareType;

                // Save the file changes.
                _usersession.MetadataHandler.SaveFileData(file);

                // Mark the file as changed so the client knows to update.
                _usersession.MetadataHandler.ShowFileAsChanged(file);

                _success = true;
            }

            _success = true;
            Complete();
            
            return true;
        }

        private bool ShareExists(Message msg)
        {
            // An empty reply is treated as an error rather than reading a share that is not there.
            if (msg.Data.Length == 0) { return Error(msg); }
            // An existing share is reported as success, with no accounts set and no local file
            // changes.
            Share = new ShareDetails(msg.Data[0]);
            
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

        #endregion

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            // TimedOut is true only when the TIMEOUT wait expires before Complete. On a timeout,
            // Success stays false unless a reply arrives later. Without a timeout, this waits with
            // no limit.
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        /// <summary>Cancels the operation. Not currently supported.</summary>
        public void Abort()
        {
        }
    }
}
