using Gardalia.Communications;
#if UseSocketController
using Gardalia.SocketClient.Connection;

#endif
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace RestoreUI.CommsObjects
{
    /// <summary>
    /// This class handles the details associated with authenticating against the server. It would normally be passed down
    /// into the receiver, but this interfaces the Monodroid code, so it's done in the main program. Just need to make sure
    /// it doesn't call methods using 'base.' in the handlers, since our base isn't SocketClient.
    /// </summary>
    internal class AuthenticationObject : ICommunicationObject, ICommunicationObjectInfo
    {
        public string Error;

        /// <summary>
        /// If this transfer was a success after all the event(s) have occurred, this is set to true.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// True to retry the login request
        /// </summary>
        public bool CanRetry { get; set; }

        /// <summary>
        /// True if the account settings show an admin user
        /// </summary>
        public bool IsAdminUser { get; set; }

        /// <summary>
        /// The Username to use for authenticating against the servers
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// The Password to use for authenticating against the servers
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// True once the servers have accepted the login details.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// The current request message
        /// </summary>
        private Message _message;

        /// <summary>
        /// We are authenticating against the servers
        /// </summary>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        public AuthenticationObject(string Username, string Password)
        {
            this.Username = Username;
            this.Password = Password;

            IsAuthenticated = false;

            _message = new Message(MessageCode.VerifyAccount, new LoginDetails(this.Username, this.Password));
        }

        /// <summary>
        /// The direction of the given request - i.e. ascending/descending.
        /// </summary>
        public SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }

        /// <summary>
        /// The display name for the given transfer.
        /// </summary>
        public string DisplayName
        {
            get { return ""; }
        }

        /// <summary>
        /// The message for the authentication request
        /// </summary>
        public Message Message
        {
            get { return _message; }
        }

        public event DetailRetrievedDelegate OnDetailsRetrieved;
        public event GetAdditionalDataDelegate OnGetAdditionalData;
        public event SendAdditionalDataDelegate OnSendAdditionalData;
        public event CloseDataPortDelegate OnCloseDataPort;
        public event ResetSocketTimeoutDelegate OnResetTimeout;
        public event UpdateConnectionDetails OnUpdateConnection;
        public event GetInitVectorDelegate OnGetInitVector;
        public event GetPassPhraseDelegate OnGetPassPhrase;

        /// <summary>
        /// A value to uniquely identify this object. Doesn't need to be unique per instance - just per 'operation'
        /// </summary>
        public string UniqueIdentifier
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// The auth response message. If it's LoginSuccess, we're good to go!
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool TransmissionComplete(Message msg)
        {
            // return true if the request is fully complete. If this is false,
            // the comms layer will keep reading data once the recvr has finished.
            switch (msg.Code)
            {
                case MessageCode.LoginSuccess:
                    IsAuthenticated = true;
                    _message = new Message(MessageCode.GetAccountSettings);
                    return false;

                case MessageCode.LoginFail:
                    IsAuthenticated = false;
                    break;
                case MessageCode.AccountSettings:
                    AccountSettings accountSettings = new AccountSettings(msg.Data[0]);
                    IsAdminUser = accountSettings.IsAdminUser;
                    break;
            }


            
            return true; // We're done here
        }

        /// <summary>
        /// An error occurred with the transfer.
        /// </summary>
        /// <param name="reason"></param>
        public void TransmissionFail(FailureReason reason, string message)
        {
        }


        /// <summary>
        /// Supporting method to send additional data for the communication object.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ThrottledStreamWrapper SendAdditionalData(Message msg)
        {
            return null; // this class never has to send data
        }

        /// <summary>
        /// This is currently called when the login fails, for some reason. Happens most often after a restart.
        /// </summary>
        /// <param name="logindetails"></param>
        private void CommsOnAuthenticationRequired(out LoginDetails logindetails)
        {
            logindetails = null;
            
        }
    }
}
