/*
 * Fetches the server's share list and applies share changes to local file metadata through a
 * three-step message exchange. The object first asks for the server time, then requests shares
 * changed between the given since stamp and that time, then asks the server to commit that time.
 * Once the commit is acknowledged, that time is stored as the last share sync point.
 * TransmissionComplete drives the sequence by replacing _message and returning false while more
 * steps remain. A caller blocks in WaitForFinish until Complete is called.
 */
namespace Gardalia.Synchronisation.DownSync
{
	using Gardalia.Communications;
	using Gardalia.Exceptions;
	using Gardalia.Interfaces;
	using Gardalia.Objects;
	using Gardalia.Objects.Threading;
	
	public class DownSyncShares : SyncObject, ICompletable
	{
		private const string LOGNAME = "DownSyncShares";
		
		/// <summary>
		/// Lower bound of the share query; _servertime becomes the upper bound and is saved to the
		/// config only after the server confirms the commit.
		/// </summary>
		private byte[] _since;
		private Message _message;
		private byte[] _servertime;
        private string _displayname;
        private WaitObject _waitEvent;
        private bool _timedout = false;
        private bool _sent = false;
		
		public DownSyncShares(IUserSession session, byte[] since) : base(session)
		{
            _displayname = GetResourceString("DownSyncShares_DisplayName", "Getting share list from server...");

            _waitEvent = new WaitObject(false);
            _since = since;

            _message = new Message(MessageCode.GetServerTime, new IntWrapper(3));
		}

        public override Message Message
        {
    		get
    		{
                return _message;
			}
		}

        public override SyncDirection Direction
		{
			get
			{
				return SyncDirection.Sync;
			}
		}

		public override string DisplayName
		{
			get
			{
				return _displayname;
			}
		}

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        public override bool TransmissionComplete(Message msg)
		{
			switch (msg.Code)
			{
				case MessageCode.ServerTime:
					return ServerTime(msg);
				case MessageCode.ServerTimeCommitted:
					return ServerTimeCommitted(msg);
				case MessageCode.TryAgainLater:
					return TryAgainLater(msg);
				case MessageCode.Shares:
					return Shares(msg);
			}
			// Any other reply code, including unrecognised ones, ends the exchange without saving
			// a sync point.
			return true;
		}
		
		private bool ServerTimeCommitted(Message msg)
		{
			_usersession.Config.LastDownSyncShares = _servertime;
			return true;
		}
		
		private bool ServerTime(Message msg)
		{
			TimeStamp ts = new TimeStamp(msg.Data[0]);
			_servertime = ts.Index;
			_message = new Message(MessageCode.GetShares, new TimeStamp(this._since, true), new TimeStamp(_servertime, true));
			return false;
		}
		
		private bool Shares(Message msg)
		{
			SharedFile[] shares = new SharedFile[msg.Data.Length];
			byte[] data;
			SharedFile sf;
			GardaliaFileData ldfd;
			bool dowrite;
			for (int i = 0; i < msg.Data.Length; i++)
			{
				dowrite = false;
				data = msg.Data[i];
				sf = new SharedFile(data);
				// Shares for files with no local metadata are skipped rather than created.
				ldfd = _usersession.MetadataHandler.LoadFileData(sf.FileID);
				if (null == ldfd)
				{
					continue;
				}
				
				// A set DeletedDate means the share was removed, so the file's share fields are
				// cleared; otherwise they are copied from the server. The record is saved and
				// shown as changed only if a field actually differed.
				if (sf.DeletedDate != System.DateTime.MinValue)
				{
					if (ldfd.ShareType != ShareType.None || ldfd.ShareId != 0)
					{
						ldfd.ShareType = ShareType.None;
						ldfd.ShareId = 0;
						dowrite = true;
					}
				}
				else
				{
					if (ldfd.ShareId != sf.ShareID || ldfd.ShareType != sf.ShareType)
					{
						ldfd.ShareId = sf.ShareID;
						ldfd.ShareType = sf.ShareType;
						dowrite = true;
					}
				}
				
				if (dowrite)
				{
					_usersession.MetadataHandler.SaveFileData(ldfd);
                    _usersession.MetadataHandler.ShowFileAsChanged(ldfd);
				}
			}
            // An empty reply lengthens the share polling interval; any returned shares reset it.
            if (msg.Data.Length == 0)
                SynchronisationHandler.IncreaseShareInterval();
            else
                SynchronisationHandler.ResetShareInterval();
			_message = new Message(MessageCode.CommitServerTime, new TimeStamp(_servertime, true), new IntWrapper(3));
			return false;
		}
		
		private bool TryAgainLater(Message msg)
		{
			// Fallback of 30000 when the server sends no value; the interval is set and the
			// exchange ends without committing the server time.
			long until = 30000;
			if (msg.Data.Length > 0 && msg.Data[0].Length > 0)
			{
				LongWrapper lw = new LongWrapper(msg.Data[0]);
                until = lw.Value;
			}
			SynchronisationHandler.SetShareInterval(until);
			return true;
		}
		
		private bool Error(Message msg)
		{
			throw new DownSyncSharesFailedException();
		}

		public void Abort()
		{
		}

		public void Complete()
		{
            _waitEvent.Set();
		}

        public void WaitForFinish(bool timeout)
        {
            // With a timeout, TimedOut records whether TIMEOUT elapsed before Complete was called.
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();

            if (_timedout && _sent)
            {
                _timedout = false;
                _waitEvent.WaitOne();
            }
        }
	}
}
