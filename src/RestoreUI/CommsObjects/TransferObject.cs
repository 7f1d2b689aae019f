/*
 * Asks the server which transfer server to use and keeps the answer in Server. Message sends a
 * GetTransferServer request with no data. A TransferServer reply is parsed from its first data
 * item, a GetDownloadDetails reply changes nothing, and any other code sets Success to false and
 * stores the code in Error. SendAdditionalData hands the message to the OnSendAdditionalData
 * subscriber in read mode and returns the first stream it gives back.
 */
using Gardalia;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace RestoreUI.CommsObjects
{
	internal class TransferObject : ICommunicationObject
	{
		private SocketClient SocketClient = null;
		public string Error;
		bool success;
		bool canRetry;
		TransferServer server;

		public TransferObject()
		{
		}

		public bool Success
		{
			get { return success; }
			set { success = value; }
		}
		public bool CanRetry
		{
			get { return canRetry; }
			set { canRetry = value; }
		}
		public TransferServer Server
		{
			get { return server; }
			set { server = value; }
		}

		#region ICommunicationObjectInfo Members

		public SyncDirection Direction
		{
			get { return SyncDirection.Down; }
		}
		public string DisplayName
		{
			get
			{
				return "";
			}
		}
		public Message Message
		{
			get { return new Message(MessageCode.GetTransferServer); }
		}
		#endregion

		#region ICommunicationObject Members

		public event DetailRetrievedDelegate OnDetailsRetrieved;
		public event GetAdditionalDataDelegate OnGetAdditionalData;
		public event SendAdditionalDataDelegate OnSendAdditionalData;
		public event CloseDataPortDelegate OnCloseDataPort;
		public event ResetSocketTimeoutDelegate OnResetTimeout;
		public event UpdateConnectionDetails OnUpdateConnection;
		public string UniqueIdentifier
		{
			get
			{
				return string.Empty;
			}
		}
		public event GetInitVectorDelegate OnGetInitVector;
		public event GetPassPhraseDelegate OnGetPassPhrase;

		public bool TransmissionComplete(Gardalia.Communications.Message msg)
		{
			switch (msg.Code)
			{
				case MessageCode.TransferServer:
					// Only the first data item is parsed; a reply with an empty Data array would
					// throw IndexOutOfRangeException here.
					Server = new TransferServer(msg.Data[0]);
					return true;
				case MessageCode.GetDownloadDetails:
					break;
				default:
					this.Success = false;
					this.Error = "Received message " + msg.Code.ToString();
					break;
			}
			return true;
		}

		public void TransmissionFail(FailureReason reason, string message)
		{
		}

		public ThrottledStreamWrapper SendAdditionalData(Gardalia.Communications.Message msg)
		{
			// This needs a handler attached to OnSendAdditionalData. With none attached, invoking
			// the event throws NullReferenceException, and an empty returned array throws on the
			// index.
			return this.OnSendAdditionalData(msg, ReadMode.Read)[0];
		}

		#endregion

		private void CommsOnAuthenticationRequired(out Gardalia.Objects.LoginDetails logindetails)
		{
			logindetails = null;
		}
	}
}
