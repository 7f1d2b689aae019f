/*
 * Creates one or more shares on the server and copies the result into local file metadata. Either
 * constructor leaves a share array, which Message sends as a single CreateShare request. A
 * ShareCreated reply is parsed into SharedFile records, and each file that has local metadata gets
 * its share id and type updated and saved. Complete then releases a caller waiting in
 * WaitForFinish. Afterwards Shares holds the parsed records and FailedCount holds the server's
 * count of failed files.
 */
using System;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Communications;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation
{
	public class AddNewShare : SyncObject, ICompletable
	{
		#region Constructor

		public AddNewShare(Interfaces.IUserSession session, ShareInfo share)
			: base(session)
		{
			_success = false;
			_waitEvent = new WaitObject(false);
			// The single share is wrapped in a one-element array so that Message always sends an
			// array.
			_shares	= new ShareInfo[1];
			_shares[0] = share;
		}

		public AddNewShare(Interfaces.IUserSession session, ShareInfo[] shares)
			: base(session)
		{
			_success = false;
			_waitEvent = new WaitObject(false);
			_shares = shares;
		}

		#endregion


		#region ICompletable Members

		public bool Success
		{
			get { return _success; }
		}

		#endregion


		#region ICompletable Members

		public int FailedCount
		{
			get { return _failedcount; }
		}
		#endregion

		#region Fields

		private const string LOGNAME = "AddNewShare";
		private ShareInfo[] _shares;
		private int _failedcount;
		private WaitObject _waitEvent;
		private bool _success = false;
		private bool _timedout = false;

		private SharedFile[] _sharedfiles = null;

		#endregion


		#region Properties

		public override bool CanRequeue
		{
			get { return false; }
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Up; }
		}

		public override string DisplayName
		{
			get { return this.GetResourceString("AddNewShare_DisplayName", "Creating share"); }
		}

		public override Message Message
		{
			get { return new Message(MessageCode.CreateShare, _shares); }
		}

		public SharedFile[] Shares
		{
			get { return _sharedfiles; }
		}

		public bool TimedOut
		{
			get { return _timedout; }
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}

		#endregion


		#region Methods

		public override bool TransmissionComplete(Message msg)
		{
			base.TransmissionComplete(msg);

			// Handle the data from the transmission here.
			switch (msg.Code)
			{
				case MessageCode.ShareCreated:
					return ShareCreated(msg);

				case MessageCode.Error:
					return Error(msg);

			}
			return true;
		}

		public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
		{
			_success = false;

			Complete();
		}


		/// <summary>
		/// The first data block is a header giving ShareCount and FailedFiles, and the records
		/// follow it. With ShareCount 2, Data[1] and Data[2] become _sharedfiles[0] and
		/// _sharedfiles[1].
		/// </summary>
		private bool ShareCreated(Message msg)
		{

			CreateShareResponse response = new CreateShareResponse(msg.Data[0]);
			_sharedfiles = new SharedFile[response.ShareCount];

			for (int count = 1; count < (response.ShareCount + 1); count++)
			{
				SharedFile sharedfile = new SharedFile(msg.Data[count]);
				_sharedfiles[count - 1] = sharedfile;

				// A record whose file has no local metadata is kept in Shares but changes nothing
				// locally.
				GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(sharedfile.FileID);

				if (fileData != null)
				{
					// only set share id and type if file wasn't unshared whilst adding the share
					if(sharedfile.DeletedDate == DateTime.MinValue)
					{
						fileData.ShareId = sharedfile.ShareID;
						fileData.ShareType = sharedfile.ShareType;
					}
					else
					{
						// A record that carries a deleted date clears the local share, so the file
						// is saved as unshared.
						fileData.ShareId = 0;
						fileData.ShareType = ShareType.None;
					}

					_usersession.MetadataHandler.SaveFileData(fileData);
					_usersession.MetadataHandler.ShowFileAsChanged(fileData);

					_success = true;
				}
			}

			_failedcount = response.FailedFiles;
			// Success is set once the reply is parsed, even when no record matched a local file.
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


		#region ICompletable Members

		public void Complete()
		{
			_waitEvent.Set();
		}

		public void WaitForFinish(bool timeout)
		{
			// Wait for the event to be set, or the transmission to time out.
			if (timeout)
				_timedout = !_waitEvent.WaitOne(TIMEOUT, false);
			else
				_waitEvent.WaitOne();
		}

		public void Abort()
		{
			// nothing to do here.
		}

		#endregion
	}
}
