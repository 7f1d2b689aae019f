using System;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.SocketClient;
using System.Net.Sockets;

#if ANDROID
using CommsObjects;
using System.IO;

#elif MAC
using System.IO;
using Gardalia.SocketClient.Connection;
using Exception = Excp.Exception;
#endif

namespace RestoreUI.CommsObjects
{
    internal class DownloadObject : ICommunicationObject, ICommunicationObjectInfo
    {
        /// <summary>
        /// Each transfer must be one array of ONE message. If the com layer gets this, it's programmed to wait for:
        /// - if the last message code was NOT a ServerResponseOK, ServerResponseFail, or an error message, then wait
        ///     and call "SendAdditionalData" to send whatever is returned down the line. Otherwise... details are kept.
        /// </summary>
        private Message _message;

        /// <summary>
        /// The message to start all off. It requests the download details for the file.
        /// </summary>
        public Message Message
        {
            get { return new Message(MessageCode.GetDownloadDetails, new DownloadDetails(DataID, Offset, 0, string.Empty, ID, true), new LongWrapper(1)); }
        }

        /// <summary>
        /// The direction of the given request - i.e. ascending/descending. OBSELETE
        /// </summary>
        public SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }

        /// <summary>
        /// The display name for the given transfer. OBSELETE
        /// </summary>
        public string DisplayName
        {
            get { return ""; }
        }


        /// <summary>
        /// The socket used for communication with the device.
        /// </summary>
        private Socket _outputSocket;

        /// <summary>
        /// If this transfer was a success after all the event(s) have occurred, this is set to true.
        /// </summary>
        private bool _success;


        /// <summary>
        /// Error with CreateDirectory
        /// </summary>
        public string Error;

        /// <summary>
        /// The current position we're writing to
        /// </summary>
        private long _currentposition;

        /// <summary>
        /// The file we're downloading
        /// </summary>
        private File _file;

        /// <summary>
        /// A member buffer block to store the temporary data
        /// </summary>
        private MemBuffer _buffer;

        private string ID;
        private long DataID;
        private long Offset;

        /// <summary>
        /// The stream to read the downloaded data from
        /// </summary>
        public ThrottledStreamWrapper Stream { get; set; }

        public DownloadObject(string ID, long DataID)
            : this(ID, DataID, 0)
        {
        }

        private SocketClient SocketClient = null;
        private bool _canretry = true;

        public DownloadObject(string ID, long DataID, long Offset)
        {
            this.ID = ID;
            this.DataID = DataID;
            this.Offset = Offset;
        }

        /// <summary>
        /// The size of the file being downloaded
        /// </summary>
        public long Length { get; set; }

        /// <summary>
        /// The hash of the file itself
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// If this transfer was a success after all the event(s) have occurred, this is set to true.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// True to retry the current download
        /// </summary>
        public bool CanRetry { get; set; }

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
        /// When the initial transfer is complete (i.e. downloaddetails were received), the response is put here.
        /// Return true when the transfer is complete (i.e. no more data is expected). Note that retries are done
        /// in the comms layer itself - this only indicates whether the connection is terminated. To retry after
        /// this method has returned true, call SocketClient.Retry.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool TransmissionComplete(Message msg)
        {
            switch (msg.Code)
            {
                case MessageCode.DownloadDetails:
                    try
                    {
                        DownloadDetails details = new DownloadDetails(msg.Data[0]);
                        Length = details.Size;
                        Hash = details.Hash;

                        Stream = SendAdditionalData(new Message(MessageCode.DownloadDataV2, details))[0];

                        Success = true;
                    }
                    catch (Exception ex)
                    {
                        Stream = null;
                        Logging.LogError("DownloadObject:TransmissionComplete: exception:\n{0}", ex);
                    }
                    break;

                default:
                    Success = false;
                    Logging.LogNormal("DownloadObject2:TransmissionComplete: " + msg.Code);
                    break;
            }

            return true;
        }

        /// <summary>
        /// An error occurred with the transfer. Please do not call SocketClient.Retry on the comms object from this method.
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="message"></param>
        public void TransmissionFail(FailureReason reason, string message)
        {
            Logging.LogError("DownloadObject:TransmissionFail: {0} ({1})", reason, message);
        }

        /// <summary>
        /// When additional data is required, this is how it gets sent.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ThrottledStreamWrapper[] SendAdditionalData(Message msg)
        {
            return OnSendAdditionalData(msg, ReadMode.Read);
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
