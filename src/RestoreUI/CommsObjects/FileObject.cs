/*
 * Asks the server for the sub-items of one file id and turns the reply into a tree node. Message
 * builds a GetSubItems request that carries the id and the hidden-items flag. TransmissionComplete
 * then reads a SubItems reply into Files, adding one child per entry in msg.Data and setting
 * Success. Any other reply code sets Success to false and records the code in Error. Files starts
 * as an empty node, so callers see no children until a SubItems reply is handled.
 */
using System;
using System.IO;
using Gardalia;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace RestoreUI.CommsObjects
{
	internal class FileObject : ICommunicationObject
	{
		public string ID;
		public string Error;
		Common.File files;
		bool success;
		bool canRetry;
		bool showHidden;
		public FileObject(string ID, bool ShowHidden)
		{
			this.ID = ID;
			this.ShowHidden = ShowHidden;
			this.Files = new Common.File();
		}

		public Common.File Files
		{
			get { return files; }
			private set { files = value; }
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
		public bool ShowHidden
		{
			get { return showHidden; }
			set { showHidden = value; }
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
			get
			{
				// The flag is read each time Message is built, so a change to ShowHidden before
				// the request is taken changes what is sent.
				return new Message(MessageCode.GetSubItems,
					new ITransmittable[] {
					new Gardalia.Objects.FileId(ID,true),
					new Gardalia.Objects.BoolWrapper(showHidden) });
			}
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
			get { return ""; }
		}
		public event GetInitVectorDelegate OnGetInitVector;
		public event GetPassPhraseDelegate OnGetPassPhrase;
		public bool TransmissionComplete(Gardalia.Communications.Message msg)
		{
			switch (msg.Code)
			{
				case MessageCode.SubItems:
					Common.File f;
					// A new node replaces the old one, so a repeated reply does not add to earlier
					// children, and the node takes the requested ID.
					Files = new Common.File();
					Files.ID = ID;
					for (int i = 0; i < msg.Data.Length; i++)
					{
						Gardalia.Objects.File lf = new Gardalia.Objects.File(msg.Data[i]);
						// DateTime.MinValue means the entry has no deleted date. Any other value
						// also sets Deleted to true, and DeletedDate is copied in both cases.
						if (lf.DeletedDate == DateTime.MinValue)
							f = new Common.File { ID = lf.Id, Type = (short)lf.Type, Name = lf.Name, Uploaded = lf.Uploaded, TimeStamp = lf.CreationTime, DeletedDate = lf.DeletedDate };
						else
							f = new Common.File { ID = lf.Id, Type = (short)lf.Type, Name = lf.Name, Uploaded = lf.Uploaded, TimeStamp = lf.CreationTime, DeletedDate = lf.DeletedDate, Deleted = true };

						this.Files.Children.Add(f);
					}
					this.Success = true;
					return true;
				default:
					// Here Files is left as it was, and Error reads "Received message " followed
					// by the code's enum name.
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
			return null;
		}

		#endregion

		private void CommsOnAuthenticationRequired(out Gardalia.Objects.LoginDetails logindetails)
		{
			logindetails = null;
		}
	}
}
