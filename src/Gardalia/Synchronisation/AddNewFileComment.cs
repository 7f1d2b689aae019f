/*
 * Sends one new comment on a file to the server and lets a caller block until the reply arrives.
 * The constructor stores the file and the text, and Message builds the CreateFileComment request
 * from them and from the session's account. TransmissionComplete or TransmissionFail records the
 * outcome and calls Complete, which releases any thread waiting in WaitForFinish. After a Success
 * reply, NewComment holds the comment record the server sent back, if there was one.
 */
using System;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
	public class AddNewFileComment : SyncObject, ICompletable
	{
		#region Constructor

		public AddNewFileComment(Interfaces.IUserSession session, GardaliaFileData fileData, string comment)
			: base(session)
		{
			_success = false;
			_waitEvent = new WaitObject(false);

			_file = fileData;
			_comment = comment;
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

		private const string LOGNAME = "AddNewFileComment";
		private int _failedcount;
		private WaitObject _waitEvent;
		private bool _success = false;
		private bool _timedout = false;

		private GardaliaFileData _file = null;
		private string _comment = null;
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
			get { return this.GetResourceString("AddNewFileComment_DisplayName", "Creating file comment"); }
		}

		/// <summary>
		/// The comment is rebuilt on every read, so CommentDate takes the local clock at that
		/// moment. Id goes out as -1 and CommentorName as empty.
		/// </summary>
		public override Message Message
		{
			get { 
				
					return new Message(
										MessageCode.CreateFileComment,
										new FileComment
										{
											Comment = _comment,
											CommentorId = _usersession.Account.Id,
											FileId = _file.Id,
											CommentDate = DateTime.Now,
											CommentorName = String.Empty,
											Id = -1
										});
			}
		}

		public bool TimedOut
		{
			get { return _timedout; }
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}

		private FileComment me;
		public FileComment NewComment
		{
			get { return me; }
			private set { me = value; }
		}
		#endregion


		#region Methods

		public override bool TransmissionComplete(Message msg)
		{
			base.TransmissionComplete(msg);

			// Handle the data from the transmission here.
			switch (msg.Code)
			{
				case MessageCode.Success:
					_success = true;
					
					// A Success reply with no data blocks still counts as success, but NewComment
					// stays null.
					if (msg.Data.Length > 0)
						NewComment = new FileComment(msg.Data[0]); 
					Complete();
					return true;

				case MessageCode.Error:
					return Error(msg);

			}
			// Other reply codes end the request without success.
			Complete();
			return true;
		}

		/// <summary>
		/// A transport failure ends the request without success, and Complete is still called so a
		/// caller in WaitForFinish is released.
		/// </summary>
		public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
		{
			_success = false;

			Complete();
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

		/// <summary>
		/// With timeout true the wait is bounded by the inherited TIMEOUT, and TimedOut records
		/// whether it expired before Complete ran.
		/// </summary>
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
