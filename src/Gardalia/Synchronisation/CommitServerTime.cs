/*
 * Tells the server to commit a stored time stamp for downloads, sync or sharing. When the server
 * acknowledges, the matching value in the session config is committed. Message picks the stamp,
 * TransmissionComplete routes the reply, and Complete releases a caller in WaitForFinish. An error
 * reply also requeues the request.
 */
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
	public class CommitServerTime : SyncObject, ICompletable
	{
		#region Constructor

		public CommitServerTime(Interfaces.IUserSession session, ServerTimeType type)
			: base(session)
		{
			_waitEvent = new WaitObject(false);
			_success = false;
			_type = type;
		}

		#endregion


		#region ICompletable Members

		public bool Success
		{
			get { return _success; }
		}

		#endregion


		#region Fields
		private const string LOGNAME = "CommitServerTime";
		private WaitObject _waitEvent;
		private bool _success = false;
		private bool _timedout = false;
		private ServerTimeType _type;
		#endregion


		#region Properties

		public override SyncDirection Direction
		{
			get { return SyncDirection.Sync; }
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}

		private byte[] mf;
		public byte[] ServerTime
		{
			get { return mf; }
			set { mf = value; }
		}

		public override Message Message
		{
			get 
			{
				// ServerTime is cleared except for Sharing, where the caller sets it before
				// transmission.
				if (_type != ServerTimeType.Sharing)
					ServerTime = null;
				// Each read of Message overwrites ServerTime for Downloads and Sync, so ServerTime
				// holds the stamp last transmitted. The Sharing check is a Debug.Assert, which
				// does nothing in release builds.
				switch (_type)
				{
					case ServerTimeType.Downloads:	ServerTime = _usersession.Config.DownloadStart;		break;
					case ServerTimeType.Sync:		ServerTime = _usersession.Config.SyncStart;			break;
					case ServerTimeType.Sharing:	System.Diagnostics.Debug.Assert(!(ServerTime == null), "ServerTime for Sharing must be set before transmitting the message.");	break;

				}
				// The request carries the stamp together with the type as its integer value.
				return new Message(MessageCode.CommitServerTime, new TimeStamp(ServerTime, true), new IntWrapper((int)_type)); 
			}
		}

		public bool TimedOut
		{
			get { return _timedout; }
		}

		#endregion


		#region Methods

		public override bool TransmissionComplete(Message msg)
		{
			base.TransmissionComplete(msg);
			// Any reply other than ServerTimeCommitted is handled as an error.
			if (msg.Code == MessageCode.ServerTimeCommitted)
				return ServerTimeCommitted(msg);
			else
				return Error(msg);
		}


		private bool Error(Message msg)
		{
			_success = false;
			Complete();
			// Complete runs before ReQueue, so a waiting caller sees Success false even though the
			// request will be sent again.
			ReQueue();
			return true;
		}


		private bool ServerTimeCommitted(Message msg)
		{
			_success = true;

			switch (_type)
			{
				// The == operator on byte arrays compares references. The config value is
				// committed only if the config still returns the same array object that Message
				// sent; if it now returns a different array, the commit is skipped.
				case ServerTimeType.Downloads:
					if (ServerTime == _usersession.Config.DownloadStart)
						_usersession.Config.CommitDownloadTime();
					break;

				case ServerTimeType.Sync:
					if (ServerTime == _usersession.Config.SyncStart)
					{
						_usersession.Config.CommitSyncTime();
						this.SynchronisationHandler.ShouldCommitSyncTime = false;
					}
					break;

				case ServerTimeType.Sharing:
					if (ServerTime == _usersession.Config.LastDownSyncShares)
					{						
						_usersession.Config.LastDownSyncShares = ServerTime;
					}
					break;
			}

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
