using System.Collections.Generic;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace RestoreUI.CommsObjects
{
	/// <summary>
	/// Asks for the users of the signed-in account whose backups may be restored.
	/// </summary>
	internal class UserListObject : ICommunicationObject
	{
		public string Error;

		public UserListObject()
		{
			Users = new List<Common.User>();
		}

		public List<Common.User> Users { get; private set; }
		public bool Success { get; set; }

		public SyncDirection Direction { get { return SyncDirection.Down; } }
		public string DisplayName { get { return ""; } }
		public string UniqueIdentifier { get { return ""; } }

		public Message Message
		{
			get { return new Message(MessageCode.GetUserList); }
		}

		public event GetAdditionalDataDelegate OnGetAdditionalData;
		public event SendAdditionalDataDelegate OnSendAdditionalData;
		public event CloseDataPortDelegate OnCloseDataPort;
		public event ResetSocketTimeoutDelegate OnResetTimeout;
		public event UpdateConnectionDetails OnUpdateConnection;
		public event GetInitVectorDelegate OnGetInitVector;
		public event GetPassPhraseDelegate OnGetPassPhrase;

		public bool TransmissionComplete(Message msg)
		{
			Users = new List<Common.User>();
			if (msg.Code != MessageCode.UserList)
			{
				Success = false;
				Error = "Received message " + msg.Code;
				return true;
			}
			foreach (byte[] data in msg.Data)
			{
				Account account = new Account(data);
				Users.Add(new Common.User { AccountId = account.Id, Username = account.Username, Name = (account.FirstName + " " + account.LastName).Trim() });
			}
			Success = true;
			return true;
		}

		public void TransmissionFail(FailureReason reason, string message)
		{
			Error = reason.ToString();
		}
	}
}
