using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace RestoreUI.CommsObjects
{
	/// <summary>
	/// Asks the transfer server for the stored versions of file ID. File holds one child per
	/// version, with its number, data id, time and size.
	/// </summary>
	internal class VersionObject : ICommunicationObject
	{
		public string ID;
		public string Error;

		public VersionObject(string ID)
		{
			this.ID = ID;
			this.File = new Common.File { ID = ID };
		}

		public Common.File File { get; private set; }
		public bool Success { get; set; }

		public SyncDirection Direction { get { return SyncDirection.Down; } }
		public string DisplayName { get { return ""; } }
		public string UniqueIdentifier { get { return ""; } }

		public Message Message
		{
			get { return new Message(MessageCode.GetVersions, new FileId(ID, true)); }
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
			File = new Common.File { ID = ID };
			if (msg.Code != MessageCode.Versions)
			{
				Success = false;
				Error = "Received message " + msg.Code;
				return true;
			}
			foreach (byte[] data in msg.Data)
			{
				Version version = new Version(data);
				File.Children.Add(new Common.File { ID = version.FileId, DataID = version.DataId, VersionNumber = version.VersionNumber, TimeStamp = version.TimeStamp, Size = version.Size });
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
