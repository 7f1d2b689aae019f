/*
 * Asks the server for files uploaded since a stored row-version timestamp and queues downloads for
 * the ones whose local content needs refreshing. The constructor builds the GetFilesUploadedSince
 * request, and TransmissionComplete routes the reply by message code to UploadedFiles,
 * TryAgainLater, an exception or Complete. UploadedFiles keeps the highest row version seen in
 * _newtime and stores either that value or the server time as the session's DownloadStart, so the
 * next pass resumes from there. ICompletable.Abort sets a flag that the file loop checks, and
 * Complete releases the wait object that WaitForFinish blocks on.
 */
using System;
using System.Collections;

using Gardalia.Interfaces;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Communications;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation.DataTransfer
{
	public class DownSyncDownloads : SyncObject, Interfaces.ICompletable {
		
		#region private vars
		
		private byte[] _since;
		/// <summary>
		/// Starts as eight zero bytes, so the first eight-byte row version above zero replaces it.
		/// GreaterThan throws if a row version has a different length.
		/// </summary>
		private byte[] _newtime = new byte[8];
		
		private Message _message;

		private bool _timedout = false;
		private bool _sent = false;
		
		private WaitObject _waitEvent;

		private const string LOGNAME = "DownSyncDownloads";
		
		#endregion private vars

		#region private vars

		/// <summary>
		/// Marked volatile so that a write from ICompletable.Abort on another thread is seen by the
		/// file loop and the check after queueing.
		/// </summary>
		private volatile bool _aborted = false;
		
		#endregion private vars

		#region constructorss
		
		public DownSyncDownloads(IUserSession session, byte[] since)
			: base(session) {

			_waitEvent = new WaitObject(false);

			this._since = since;
			this._message = new Message(MessageCode.GetFilesUploadedSince,
										new ITransmittable[] {
											new TimeStamp(since, true)
										}
				);
		}
		
		#endregion constructors

		#region public properties
		
		public override Message Message {
			get { return this._message; }
		}

		public override SyncDirection Direction {
			get { return SyncDirection.Sync; }
		}

		public override String DisplayName {
			get {
				return GetResourceString(
					"DownSyncDownloads_DisplayName",
					"Getting download list from server"
				);
			}
		}

		public bool TimedOut {
			get { return this._timedout; }
		}

		public override String LogName {
			get { return LOGNAME; }
		}

		#endregion public properties

		#region public methods

		/// <summary>
		/// Only the default branch calls Complete. An Error reply throws instead of returning.
		/// </summary>
		public override bool TransmissionComplete(Message msg) {
			switch (msg.Code) {
				case MessageCode.UploadedFiles :
					return UploadedFiles(msg);

				case MessageCode.TryAgainLater :
					return TryAgainLater(msg);

				case MessageCode.Error :
					throw new Gardalia.Exceptions.DownSyncFailedException();

				default: // just in case
					Complete();
					return true;
			}
		}

		private bool UploadedFiles(Message msg) {
			Gardalia.Objects.File[] files = new Gardalia.Objects.File[msg.Data.Length];
			int i = 0;
			foreach (byte[] data in msg.Data)
				files[i++] = new Gardalia.Objects.File(data);
            
			// Indicates no more files to process. So get the time from the server, so that
			// we start hitting the new things first
			if (files.Length == 0) {
				// An empty reply means the client is caught up. It stores the server time as the
				// next start and widens the download interval, and any reply other than ServerTime
				// fails the sync.
				Message getTimeMsg = GetAdditionalData(new Message(
					MessageCode.GetServerTime,
					new ITransmittable[] {
						new IntWrapper(2)
					}
				));
				if (getTimeMsg == null || getTimeMsg.Code != MessageCode.ServerTime) {
					throw new Gardalia.Exceptions.DownSyncFailedException();
				}
				
				TimeStamp sinceTS = new TimeStamp(getTimeMsg.Data[0]);
				_usersession.Config.DownloadStart = sinceTS.Index;

				SynchronisationHandler.IncreaseDownloadInterval();
				return true;
			}
			
			// A non-empty reply returns the polling interval to its base value.
			SynchronisationHandler.ResetDownloadInterval();

			ArrayList toCheck = new ArrayList(files.Length);

			foreach (Gardalia.Objects.File netfile in files) {

				if (this._aborted) {
					break;
				}

				// Bytes are compared from the most significant end. For example, _newtime {0,…,5}
				// is replaced by {0,…,7}.
				if (GreaterThan(netfile.RowVersion, this._newtime)) this._newtime = netfile.RowVersion;

				GardaliaFileData metadata = _usersession.MetadataHandler.LoadFileData(netfile.Id);

				// Ids without local metadata, or whose metadata is marked deleted, are ignored.
				if (metadata != null && !metadata.Deleted) {
					// quality control
					if (metadata.Duplicate) {
						metadata.Duplicate = false;
						_usersession.MetadataHandler.SaveFileData(metadata);
					}

					// A file is skipped when it is a backup, has pending local content changes
					// (or their collapsed Upload change), already holds this DataId, is kept
					// online only, or is excluded by ShouldTransfer.
					if (metadata.Backup ||
						metadata.ChangeLogContains(ChangeType.Contents) || metadata.ChangeLogContains(ChangeType.Upload) ||
						metadata.DataId == netfile.DataId ||
						metadata.DownloadPref == DownloadPreference.KeepOnline ||
						!_usersession.MetadataHandler.ShouldTransfer(metadata)) {
						continue;
					}

					// The old DataId is cleared and the download state is set before queueing, so
					// the file is marked as awaiting new content.
					metadata.DataId = 0;
					_usersession.MetadataHandler.SetDownloadState(metadata.Id, true, metadata.Online, 0L);
					
					FileDownloadObject fdo;
					fdo = new Gardalia.Synchronisation.DataTransfer.FileDownloadObject(
						_usersession, metadata) { IsBackup = metadata.Backup };
					toCheck.Add(fdo);
				}    
			}
			// Runs even after an abort, and queues whatever was gathered before the loop stopped.
			SynchronisationHandler.QueueDownloads((SyncObject[])toCheck.ToArray(typeof(SyncObject)), IsBackup);

			if (this._aborted) return true;

			// if this _newtime == since then they completed so we don't have to repeat, otherwise we will need
			// to request again to check for more files
			if (RowVersionsMatch(this._newtime, this._since)) {
				// ok completed successfully
				
				Message getTimeMsg = GetAdditionalData(new Message(
					MessageCode.GetServerTime,
					new ITransmittable[] {
						new IntWrapper(2)
					}
				));
				if (getTimeMsg == null || getTimeMsg.Code != MessageCode.ServerTime) {
					throw new Gardalia.Exceptions.DownSyncFailedException();
				}
				
				TimeStamp sinceTS = new TimeStamp(getTimeMsg.Data[0]);
				_usersession.Config.DownloadStart = sinceTS.Index;

				return true;
			} else {
				// hasn't completed so save the last highest time, and try again
				
				_usersession.Config.DownloadStart = this._newtime;


				return true;
			}
		}

		public bool RowVersionsMatch(byte[] version1, byte[] version2) {
			if (version1 == null) throw new ArgumentNullException("version1");
			if (version2 == null) throw new ArgumentNullException("version2");

			if (version1.Length != version2.Length) return false;
			
			for (int i = 0; i < version1.Length; ++i) {
				if (version1[i] != version2[i]) return false;
			}
			return true;
		}
		
		/// <summary>
		/// A lexicographic compare: {0,2} against {0,1} returns true at index 1, and equal arrays
		/// return false.
		/// </summary>
		private static bool GreaterThan(byte[] left, byte[] right) {
			if (left.Length != right.Length) {
				throw new Exception("byte lengths do not match!");
			}
			for (int i=0; i<left.Length; ++i) {
				if (left[i] > right[i]) return true;
				if (left[i] < right[i]) return false;
			}
			return false;
		}

		private bool TryAgainLater(Message msg) {
			// Defaults to 30000 ms. It is replaced by the long in the first data entry when one is
			// present.
			long timeout = 30 * 1000l; // 30 seconds
            if (msg.Data.Length > 0 && msg.Data[0].Length > 0) {
                LongWrapper wrap = new LongWrapper(msg.Data[0]);
                timeout = wrap.Value;
            }
            SynchronisationHandler.SetDownloadInterval(timeout);
            return true;
		}

		public void Abort() {
		}

		void ICompletable.Abort() {
			this._aborted = true;
		}		

		public void Complete() {
			this._waitEvent.Set();
		}

		public void WaitForFinish(bool timeout) {
			// _timedout is true when WaitOne with TIMEOUT returns false before Complete is called.
			if (timeout) this._timedout = !this._waitEvent.WaitOne(TIMEOUT, false);
			else this._waitEvent.WaitOne();

			// Once the request has been sent, a timeout is cleared and the wait continues without
			// limit.
			if (this._timedout && this._sent) {
				// we are waiting for the original event to return
				// so lets wait a bit longer...
				this._timedout = false;
				this._waitEvent.WaitOne();
			}
		}

		#endregion public methods		
	}
}
