/*
 * Runs an account verification exchange as a chain of requests over one communication object, and
 * collects what the replies return: the account, the server details, the account settings with a
 * thumbnail image, and a root id. The constructor sets up the first request. Each reply passed to
 * TransmissionComplete sets the status flags and may replace Message with the next request in the
 * chain. Each reply, and each failure reported through TransmissionFail, signals Event, so a
 * waiting thread can read the flags and the collected data afterwards.
 */
using System.Net.Sockets;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.SocketClient;
using Gardalia.Mac;

namespace LanveVan
{
    public class VerifyObject : ICommunicationObject
    {
        private string _username;
        private string _password;
        private string _clientid;
        private string _rootid;

        /// <summary>
        /// These flags, together with _invalid below, are the only result of the exchange apart
        /// from the collected data, and each reply code sets its own mix of them.
        /// </summary>
        private bool _clientidentvalid = false;
        private bool _verified = false;
        /// <summary>
        /// Starts true, so Error still reads true if no reply has been handled yet.
        /// </summary>
        private bool _error = true;

        private bool _invalid = false;

        private Account _account;
        private AccountSettings _settings;
        private ThumbnailData _img;
        private ServerDetails _server;
        /// <summary>
        /// Created unset and set after every reply or failure, not only at the end of the chain.
        /// </summary>
        private WaitObject _event;

        private const string LOGNAME = "VerifyObject";

        public string RootId { get { return _rootid; } }
        public WaitObject Event { get { return _event; } }

        public Account Account { get { return _account; } }
        public AccountSettings Settings { get { return _settings; } }
        public ThumbnailData Image { get { return _img; } }
        public ServerDetails Server { get { return _server; } }

        public bool Verified { get { return _verified; } }
        public bool Error { get { return _error; } }
        public bool Invalid { get { return _invalid; } }
        public bool ClientIdentValid { get { return _clientidentvalid; } }

        /// <summary>
        /// Builds the first request, VerifyAccount, carrying the login details.
        /// </summary>
        public VerifyObject(string username, string password, string clientid)
        {
            _username = username;
            _password = password;
            _clientid = clientid;
            _event = new WaitObject(false);

            // With a null client id the login details are built from the username and password
            // only.
            if (_clientid != null)
                _message = new Message(MessageCode.VerifyAccount, new ITransmittable[] { new LoginDetails(_username, _password, _clientid) });
            else
                _message = new Message(MessageCode.VerifyAccount, new ITransmittable[] { new LoginDetails(_username, _password) });
        }

        #region ICommunicationObject Members

        /// <summary>
        /// Holds the request for the current step. TransmissionComplete replaces it as the chain
        /// moves on, and the InvalidRequest case reads its code to tell which step was refused.
        /// </summary>
        private Message _message;
        public Message Message
        {
            get { return _message; }
        }

        public SyncDirection Direction
        {
            get { return SyncDirection.Information; }
        }

        public string DisplayName
        {
            get { return null; }
        }

        public event DetailRetrievedDelegate OnDetailsRetrieved;

        public event ResetSocketTimeoutDelegate OnResetTimeout;

        public event UpdateConnectionDetails OnUpdateConnection;

        public string UniqueIdentifier
        {
            get { return ""; }
        }

        public event GetAdditionalDataDelegate OnGetAdditionalData;

        public event SendAdditionalDataDelegate OnSendAdditionalData;

        public event CloseDataPortDelegate OnCloseDataPort;

        public event GetPassPhraseDelegate OnGetPassPhrase;

        public event GetInitVectorDelegate OnGetInitVector;

        #endregion

        #region ILogName Members

        public string LogName
        {
            get { return LOGNAME; }
        }

        #endregion

        #region ICommunicationObject Members

        private void DummyFunc()
        {
            // dummy function to stop the compiler warning !
            if (OnGetAdditionalData != null)
            { }
            if (OnSendAdditionalData != null)
            { }
            if (OnCloseDataPort != null)
            { }
            if (OnGetPassPhrase != null)
            { }
            if (OnGetInitVector != null)
            { }
            if( OnDetailsRetrieved != null )
            {}
        }

        /// <summary>
        /// Returns false after putting the next request into Message, and true once the chain has
        /// ended, whether it succeeded or failed. A successful run goes VerifyAccount,
        /// GetServerDetails, GetAccountSettings, GetBriefcaseRoot, so it returns false three times
        /// and then true.
        /// </summary>
        public bool TransmissionComplete(Message msg)
        {
            try
            {

                switch (msg.Code)
                {
                    case MessageCode.LoginSuccess:
                        {
                            // The first data item of the reply is taken as the account.
                            _account = new Account(msg.Data[0]);

                            _error = false;
                            _verified = true;
                            _clientidentvalid = true;

                            _message = new Message(MessageCode.GetServerDetails);
                            return false;
                        }

                    case MessageCode.LoginFail:
                        {
                            _error = false;
                            _verified = false;
                            _clientidentvalid = false;
                        }
                        break;

                    // Unlike LoginFail, this reply still counts as verified and goes on to ask for
                    // server details; only the client ident flag is cleared.
                    case MessageCode.InvalidClientIdent:
                        {
                            _account = new Account(msg.Data[0]);

                            //we still need the server here so that we can get the hostname for the file transfer stuff..
                            //it will be overwritten if we login this session later on
                            _error = false;
                            _verified = true;
                            _clientidentvalid = false;

                            _message = new Message(MessageCode.GetServerDetails);
                            return false;
                        }

                    // Message is replaced before the reply data is parsed, so if parsing throws,
                    // Message already holds the settings request.
                    case MessageCode.ServerDetails:
                        {
                            _message = new Message(MessageCode.GetAccountSettings);
                            _server = new ServerDetails(msg.Data[0]);
                            _error = false;
                            return false;
                        }

                    case MessageCode.AccountSettings:
                        {
                            _settings = new AccountSettings(msg.Data[0]);

                            // The second data item holds the image; its length is logged before
                            // the root id is requested.
                            _img = new ThumbnailData(msg.Data[1]);
                            Logging.LogDetail("VerifyObject.AccountSettings. Img length is " + msg.Data[1].Length);

                            _message = new Message(MessageCode.GetBriefcaseRoot);

                            return false;
                        }

                    // The last step of a successful chain: the root id is unwrapped from the first
                    // data item, and the method then returns true.
                    case MessageCode.GetBriefcaseRoot:
                        {
                            _rootid = new StringWrapper(msg.Data[0]).Value;
                            break;
                        }

                    // Invalid-account replies may come with no data, so the account is read only
                    // if the reply has at least one data item.
                    case MessageCode.InvalidAccount:
                        // fall through to the InvalidAccountType
                    case MessageCode.InvalidAccountType:
                        {
                            if (msg.Data.Length > 0)
                            {
                                _account = new Account(msg.Data[0]);
                            }
                            _error = false;
                            _verified = false;
                            _invalid = true;
                            return true;
                        }

                    // A refused settings or root request is replaced with empty or fixed fallback
                    // values, and the verified and error flags keep the values from earlier
                    // replies. A refused request at any other step counts as an error.
                    case MessageCode.InvalidRequest:
                        {
                            if (_message.Code == MessageCode.GetAccountSettings)
                            {
                                _settings = new AccountSettings();
                                // The fallback image is built with zero and an empty byte array.
                                _img = new ThumbnailData(0, new byte[] { });
                            }
                            else if (_message.Code == MessageCode.GetBriefcaseRoot)
                            {
                                // The fallback root id is a fixed string of 32 zeros.
                                _rootid = "00000000000000000000000000000000";
                            }
                            else
                            {
                                _verified = false;
                                _error = true;
                                _clientidentvalid = false;
                            }
                            break;
                        }

                    // Any reply code not listed above resets the flags to the error state.
                    default:
                        {
                            _verified = false;
                            _error = true;
                            _clientidentvalid = false;
                            break;
                        }
                }
            }
            finally
            {
                // Runs on every path out of the try block, including the early returns and any
                // exception from parsing.
                _event.Set();
            }

            return true;
        }

        /// <summary>
        /// Puts the flags into the error state no matter which failure reason is given, then
        /// releases any waiter.
        /// </summary>
        public void TransmissionFail(FailureReason reason, string message)
        {
            _verified = false;
            _error = true;
            _clientidentvalid = false;

            _event.Set();
        }

        #endregion
    }
}
