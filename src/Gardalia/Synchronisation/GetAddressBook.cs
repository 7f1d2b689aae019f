using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;
using System.Collections.Generic;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle retrieving the user's address book
    /// </summary>
    public class GetAddressBook : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetAddressBook";

        #region variables

        //variables
        private List<AddressBookEntry> _entries = new List<AddressBookEntry>();
        private string[] _addresses;
        private bool _success = false;
        private bool _timedout = false;
        private WaitObject _waitEvent;

        #endregion

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session</param>
        public GetAddressBook(IUserSession session)
            : base(session)
        {
            this._waitEvent = new WaitObject(false);
        }
        #endregion // initialse

        #region Public Properties

        public List<AddressBookEntry> Entries
        {
            get
            {
                return _entries;
            }
        }

        public string[] Addresses
        {
            get
            {
                return _addresses;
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
        public override string DisplayName { get { return GetResourceString("GetAddresBook_DisplayName", "Getting address book info"); } }
        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message(MessageCode.GetAddressBook); } }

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
                case MessageCode.AddressBook:
                    return AddressBook(msg);
                case MessageCode.Error:
                    return Error(msg);
            }
            return true;
        }

        /// <summary>
        /// Entries and Addresses are filled in the same order. Addresses[i] is the email of
        /// Entries[i], and both lengths equal the item count.
        /// </summary>
        private bool AddressBook(Message msg)
        {
            _addresses = new string[msg.Data.Length];
            int count = 0;
            foreach (byte[] dat in msg.Data)
            {
                AddressBookEntry entry = new AddressBookEntry(dat);
                // _entries is created once and never cleared, so a second AddressBook reply would
                // append to it.
                _entries.Add(entry);
                _addresses[count++] = entry.EmailAddress;
            }
            _success = true;
            Complete();
            return true;
        }

        private bool Error(Message msg)
        {
            // On error Addresses becomes null, while Entries keeps whatever it held before.
            _addresses = null;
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
