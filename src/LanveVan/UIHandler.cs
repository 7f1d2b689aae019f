/*
 * Forwards sync status, transfer progress, conflict handling, integrity checks and log-sending
 * events from the sync engine to the native UI. It sends them either as Facade calls or as
 * ResponseHandler messages, each built as ResponseStart, zero or more argument setters,
 * ResponseExecute and then ResponseExecuteCompleted. The briefcase download, briefcase upload and
 * backup upload each have one tracked transfer object; setting a new one detaches the handlers
 * from the previous one before attaching to the new one. Conflicts are kept in a static dictionary
 * under sequential IDs and are resolved one at a time. Once the dictionary is empty, every
 * resolution gathered so far is handed to the user session as one batch. Many dialog members have
 * empty bodies or return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Collections; // for Hash_table and array_list
using System.ComponentModel; // CancelEventArgs
using System.IO;
using System.Threading;

using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.SocketClient;

using LanveVan;

namespace LanveVan
{
	/// <summary>
	/// Implements the shared UI interface for this front end, converting engine callbacks into
	/// Facade calls or ResponseHandler messages instead of showing dialogs itself.
	/// </summary>
	public class UIHandler : Gardalia.Interfaces.UIHandler
	{
		///<summary> Alloc the objects </summary>
		public UIHandler( UserSession session )
		{
			// Kept only so GetResourceString can delegate to the session.
			_usersession = session;
			_statusLock = new object();
			_showstatuslock = new object();
			_conflictLock = new object();
			_sendloglock = new object();
			_updateLock = new object();
			_presynclock = new object();
			// The conflict dictionary and its ID counter are static, so only the first instance
			// creates them; later instances share the same list and continue the same ID sequence.
			if( _conflictList == null )
			{ 
				_conflictList = new Dictionary<int, Conflict>(); 
				_nextConflictID = 0;
			}
			if( _resolvedConflicts == null )
			{
				// The Synchronized wrapper makes each individual Add, Clear and Clone call
				// thread-safe on its own; ResolveConflict still holds _conflictLock around the
				// whole sequence.
				_resolvedConflicts = System.Collections.ArrayList.Synchronized( new ArrayList() );
			}
			
			// Static like the conflict list, so a path reported as too long by any instance is not
			// reported again by another.
			if( _pathToLongDictionary == null )
			{
				_pathToLongDictionary = new Dictionary< string, string >();
			}
			
			// Each handler is wrapped once and stored in a field, and the Status_Set* and
			// *TransferFinished methods use those same fields for both += and -=.
			briefcaseUploadProgressChangedDelegate = new ProgressChangedDelegate( BriefcaseUploadProgressChanged );
			briefcaseUploadTransferFinishedDelegate = new TransferFinishedDelegate( BriefcaseUploadTransferFinished );
			briefcaseDownloadProgressChangedDelegate = new ProgressChangedDelegate( BriefcaseDownloadProgressChanged );
			briefcaseDownloadTransferFinishedDelegate = new TransferFinishedDelegate( BriefcaseDownloadTransferFinished );
			backupUploadProgressChangedDelegate = new ProgressChangedDelegate( BackupUploadProgressChanged );
			backupUploadTransferFinishedDelegate = new TransferFinishedDelegate( BackupUploadTransferFinished );
			
		}
		
		#region Status
		
		/// <summary>
		/// Plain auto-style flags with no locking; callers that need consistency across several
		/// flags use EnterStatusLock and ExitStatusLock.
		/// </summary>
		public bool Status_SyncOnline { get { return this._status_SyncOnline; } set { this._status_SyncOnline = value; } }
		private bool _status_SyncOnline;

		public bool Status_LanTransferOnline { get { return this._status_LanTransferOnline; } set { this._status_LanTransferOnline = value; } }
		private bool _status_LanTransferOnline;

		public bool Status_DownloadsOnline { get { return this._status_DownloadsOnline; } set { this._status_DownloadsOnline = value; } }
		private bool _status_DownloadsOnline;

		public bool Status_DownloadsPaused { get { return this._status_DownloadsPaused; } set { this._status_DownloadsPaused = value; } }
		private bool _status_DownloadsPaused;

		public bool Status_UploadsOnline { get { return this._status_UploadsOnline; } set { this._status_UploadsOnline = value; } }
		private bool _status_UploadsOnline;

		public bool Status_UploadsPaused { get { return this._status_UploadsPaused; } set { this._status_UploadsPaused = value; } }
		private bool _status_UploadsPaused;

		public bool Status_BackupUploadsOnline { get { return this._status_BackupUploadsOnline; } set { this._status_BackupUploadsOnline = value; } }
		private bool _status_BackupUploadsOnline;

		public bool Status_BackupUploadsPaused { get { return this._status_BackupUploadsPaused; } set { this._status_BackupUploadsPaused = value; } }
		private bool _status_BackupUploadsPaused;
		#endregion
		
		#region Conflicts
		
		/// <summary>
		/// Reads the count under _conflictLock so it cannot observe the dictionary in the middle of
		/// an add or a remove.
		/// </summary>
		public bool HasConflicts
		{
			get
			{
				lock( _conflictLock )
				{
					return _conflictList.Count > 0;
				}
			}
		}

		#endregion
		
		#region Update
		
		/// <summary>
		/// Always false because no update dialog is shown here.
		/// </summary>
		public bool UpdateDialog_IsVisible { get { return false; } }
		
		#endregion
		
		#region IntegrityCheck
		
		public bool IntegrityCheck_ErrorShown { get { return false; } }
		
		public bool IntegrityCheck_Retry { get { return false; } }
		
		#endregion
		
		#region PreSync
		
		/// <summary>
		/// False before any pre-sync starts, because preSyncFinished starts as true; it becomes
		/// true only between PreSync_SetPanel and PreSync_Finished.
		/// </summary>
		public bool PreSync_Visible { get { return !preSyncFinished; } }
		
		#endregion
		
		#region Members

		private object _statusLock;

		/// <summary>
		/// Waits up to 60,000 ms (60 seconds) for the monitor and throws rather than blocking
		/// forever. Monitor ownership belongs to a thread, so the matching ExitStatusLock must run
		/// on the same thread.
		/// </summary>
		public void EnterStatusLock()
		{
			if( !Monitor.TryEnter( _statusLock, 60000 ) )
				throw new Exception( "Unable to enter status lock!!" ); // this will timeout in case of deadlock
		}

		public void ExitStatusLock()
		{
			// Monitor.Exit throws SynchronizationLockException if the calling thread does not hold
			// _statusLock, so this must be paired with a successful EnterStatusLock.
			Monitor.Exit( _statusLock );
		}
		
		#endregion
		
		#region StatusMonitor
		
		private object _showstatuslock;
		private bool _statusshown;

		public void ShowStatusMonitor( IDataTransferObject CurrentDownload, int downloadCount,
			IDataTransferObject CurrentUpload, int uploadcount,
			IDataTransferObject CurrentBackupUpload, int BackupUploadCount,
			IDataTransferObject P2PDownload, int P2PDownloadCount, System.Collections.ArrayList P2PUploads,
			bool EnableLDrive, bool EnableP2P, bool EnableBackup, string BaseDomain )
		{
		}
		
		public void ShowStatusMonitor()
		{
		}
		
		private void StatusMonitorClosing( object sender, CancelEventArgs e )
		{
		}
	
		private void StatusMonitorClosed( object sender, EventArgs e )
		{
		}
		
		public void CloseStatusMonitor()
		{
		}
		
		public void SetHashingFile( SizeHandler size, string filename, bool backup )
		{
		}

		public void SetHashProgress( SizeHandler size, string filename, int percent,
			long currentposition, long totalsize, bool backup )
		{
		}

		/// <summary>
		/// Detaching comes first so that progress from the previous download no longer reaches
		/// Facade. Passing the same object again detaches it and then reattaches it, so its
		/// handlers are never doubled. A null download clears the slot, and Facade then receives a
		/// null filename and identifier together with the count.
		/// </summary>
		public void Status_SetCurrentDownload( IDataTransferObject download, int count )
		{
			if( _currentDownload != null ) 
			{
				_currentDownload.TransferFinished -= briefcaseDownloadTransferFinishedDelegate;
				_currentDownload.ProgressChanged -= briefcaseDownloadProgressChangedDelegate;
				_currentDownload = null;
			}
			
			string filename = null;
			string identifier = null;
			if( download != null )
			{
				filename = download.Path;
				identifier = download.UniqueIdentifier;
				
				download.ProgressChanged += briefcaseDownloadProgressChangedDelegate;
				download.TransferFinished += briefcaseDownloadTransferFinishedDelegate;
				_currentDownload = download;
			}
			
			Facade.BriefcaseSetDownload( filename, identifier, count );
		}
		
		/// <summary>
		/// Same detach-then-attach sequence as Status_SetCurrentDownload, but for the briefcase
		/// upload slot and its upload delegates.
		/// </summary>
		public void Status_SetCurrentUpload( IDataTransferObject upload, int count )
		{
			if( _currentUpload != null ) 
			{
				_currentUpload.TransferFinished -= briefcaseUploadTransferFinishedDelegate;
				_currentUpload.ProgressChanged -= briefcaseUploadProgressChangedDelegate;
				_currentUpload = null;
			}
			
			string filename = null;
			string identifier =  null;
			if( upload != null )
			{
				filename = upload.Path;
				identifier = upload.UniqueIdentifier;
				
				upload.ProgressChanged += briefcaseUploadProgressChangedDelegate;
				upload.TransferFinished += briefcaseUploadTransferFinishedDelegate;
				_currentUpload = upload;
			}
			
			Facade.BriefcaseSetUpload( filename, identifier, count );
		}

		/// <summary>
		/// Same pattern for the backup slot; itemsCount is passed to Facade.BackupSetUpload
		/// unchanged, even when backup is null.
		/// </summary>
		public void Status_SetCurrentBackupUpload( IDataTransferObject backup, int itemsCount )
		{
			if( _currentBackupUpload != null ) 
			{
				_currentBackupUpload.TransferFinished -= backupUploadTransferFinishedDelegate;
				_currentBackupUpload.ProgressChanged -= backupUploadProgressChangedDelegate;
				_currentBackupUpload = null;
			}
			
			string filename = null;
			string identifier = null;
			if( backup != null )
			{
				filename = backup.Path;
				identifier = backup.UniqueIdentifier;
				
				backup.ProgressChanged += backupUploadProgressChangedDelegate;
				backup.TransferFinished += backupUploadTransferFinishedDelegate;
				_currentBackupUpload = backup;
			}
			
			Facade.BackupSetUpload( filename, identifier, itemsCount );
		}
		
		private ProgressChangedDelegate briefcaseUploadProgressChangedDelegate = null;
		private TransferFinishedDelegate briefcaseUploadTransferFinishedDelegate = null;
		private ProgressChangedDelegate briefcaseDownloadProgressChangedDelegate = null;
		private TransferFinishedDelegate briefcaseDownloadTransferFinishedDelegate = null;
		private ProgressChangedDelegate backupUploadProgressChangedDelegate = null;
		private TransferFinishedDelegate backupUploadTransferFinishedDelegate = null;
		
		/// <summary>
		/// Builds the status text shared by the three Facade progress handlers. For example,
		/// position 1,572,864 with a total of 3,145,728, a rate of 51,200 B/s and 50 percent gives
		/// "1.50 MB / 3.00 MB (50%) at 50.00 KB/s". Placeholder {3} (the percent) comes before {2}
		/// (the rate) in the text. If the total is unknown (0 or less) or the rate is negative,
		/// only the formatted position is returned.
		/// </summary>
		private void DataTransferObjectGetProgressInfo( IDataTransferObject sender, out string path, out string identifier, out int percent, out string details )
		{
			path = sender.Path;
			identifier = sender.UniqueIdentifier;
			percent = sender.PercentComplete;
			details = sender.TotalSize > 0 && sender.CurrentBps >= 0 ?
				String.Format( "{0} / {1} ({3}%) at {2:###,###,###,##0.00} KB/s", 
				              GetDisplayBytes( sender.CurrentPosition ), GetDisplayBytes( sender.TotalSize ), 
				              sender.CurrentBps / 1024.0, sender.PercentComplete ) :
				String.Format( "{0}", GetDisplayBytes( sender.CurrentPosition ) );
		}
		
		/// <summary>
		/// Raised by the tracked upload on each progress change; converts it to plain values and
		/// forwards them to Facade.
		/// </summary>
		private void BriefcaseUploadProgressChanged( IDataTransferObject sender )
		{
			string filename = null;
			string identifier = null;
			int percent = 0;
			string details = null;
			DataTransferObjectGetProgressInfo( sender, out filename, out identifier, out percent, out details );
			Facade.BriefcaseUploadProgressChanged( filename, identifier, percent, details );
		}
		
		private void BriefcaseDownloadProgressChanged( IDataTransferObject sender )
		{
			string filename = null;
			string identifier = null;
			int percent = 0;
			string details = null;
			DataTransferObjectGetProgressInfo( sender, out filename, out identifier, out percent, out details );
			Facade.BriefcaseDownloadProgressChanged( filename, identifier, percent, details );
		}
		
		private void BackupUploadProgressChanged( IDataTransferObject sender )
		{
			string filename = null;
			string identifier = null;
			int percent = 0;
			string details = null;
			DataTransferObjectGetProgressInfo( sender, out filename, out identifier, out percent, out details );
			Facade.BackupUploadProgressChanged( filename, identifier, percent, details );
		}
		
		/// <summary>
		/// Unsubscribes itself before reporting, so no later events from this object reach Facade.
		/// The upload reports Size as the transfer size, whereas the download handler reports
		/// TotalSize. didComplete is sent as 1 or 0, and reason as its integer value.
		/// </summary>
		private void BriefcaseUploadTransferFinished( IDataTransferObject sender, bool didComplete, TransferFailedReason reason )
		{
			sender.TransferFinished -= briefcaseUploadTransferFinishedDelegate;
			sender.ProgressChanged -= briefcaseUploadProgressChangedDelegate;
			string filename = sender.Path;
			string identifier = sender.UniqueIdentifier;
			long transferSize = sender.Size;
			Facade.BriefcaseUploadFinished( filename, identifier, transferSize, didComplete ? 1 : 0, (int)reason );
		}
		
		/// <summary>
		/// Same as the upload handler but with the download delegates, and it reports TotalSize.
		/// </summary>
		private void BriefcaseDownloadTransferFinished( IDataTransferObject sender, bool didComplete, TransferFailedReason reason )
		{
			sender.TransferFinished -= briefcaseDownloadTransferFinishedDelegate;
			sender.ProgressChanged -= briefcaseDownloadProgressChangedDelegate;
			string filename = sender.Path;
			string identifier = sender.UniqueIdentifier;
			long transferSize = sender.TotalSize;
			Facade.BriefcaseDownloadFinished( filename, identifier, transferSize, didComplete ? 1 : 0, (int)reason );
		}
		
		/// <summary>
		/// Backup counterpart of the upload handler; it reports Size to
		/// Facade.BackupUploadFinished.
		/// </summary>
		private void BackupUploadTransferFinished( IDataTransferObject sender, bool didComplete, TransferFailedReason reason )
		{
			sender.TransferFinished -= backupUploadTransferFinishedDelegate;
			sender.ProgressChanged -= backupUploadProgressChangedDelegate;
			string filename = sender.Path;
			string identifier = sender.UniqueIdentifier;
			long transferSize = sender.Size;
			Facade.BackupUploadFinished( filename, identifier, transferSize, didComplete ? 1 : 0, (int)reason );
		}
		
		/// <summary>
		/// The UI message is sent before subscribing. When download is null, only the count is
		/// sent. This method does not detach any previously set LAN download, and it builds new
		/// delegate instances on every call.
		/// </summary>
		public void Status_SetP2PDownload( IDataTransferObject download, int itemcount )
		{
			// The argument setters that follow attach to this message until ResponseExecute sends
			// it and ResponseExecuteCompleted ends it.
			ResponseHandler.ResponseStart( ResponseType.eSetCurrentLanTransferDownload, 0 );
			ResponseHandler.ResponseSetIntArgument( "count", itemcount );
			
			if( download == null ) 
			{
				_currentLanTransferDownload = null;
			}
			else 
			{
				ResponseHandler.ResponseSetArgument( "filename", download.Path );
				ResponseHandler.ResponseSetArgument( "identifier", download.UniqueIdentifier );
			}
			
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			
			if( download != null )
			{
				download.ProgressChanged += new ProgressChangedDelegate( lanTransfer_ProgressChanged );
				download.TransferFinished += new TransferFinishedDelegate( lanTransferDownload_TransferFinished );
				_currentLanTransferDownload = download;
			}
		}
		
		private object _currentLanTransferDownload;
		
		/// <summary>
		/// Sends the completion message first and then unsubscribes. The freshly built delegates
		/// still remove the earlier subscriptions, because delegates wrapping the same method on
		/// the same target compare equal.
		/// </summary>
		private void lanTransferDownload_TransferFinished( IDataTransferObject sender, bool didcomplete, TransferFailedReason reason )
		{
			ResponseHandler.ResponseStart( ResponseType.eLanTransferDownloadTransferFinished, 0 );
			ResponseHandler.ResponseSetArgument( "filename", sender.Path );
			ResponseHandler.ResponseSetArgument( "identifier", sender.UniqueIdentifier );
			ResponseHandler.ResponseSetLongArgument( "size", sender.Size );
			if( didcomplete )
				ResponseHandler.ResponseSetIntArgument( "didcomplete", 1 );
			else
				ResponseHandler.ResponseSetIntArgument( "didcomplete", 0 );
			ResponseHandler.ResponseSetIntArgument( "reason", (int)reason );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();

			sender.TransferFinished -= new TransferFinishedDelegate( lanTransferDownload_TransferFinished );
			sender.ProgressChanged -= new ProgressChangedDelegate( lanTransfer_ProgressChanged );
		}
		
		/// <summary>
		/// Percent is sent as a long argument. The "&lt;empty&gt;" default is always replaced by
		/// one branch or the other. For example, with an unknown total and position 2,048, the
		/// status text is "2 KB".
		/// </summary>
		private void lanTransfer_ProgressChanged( IDataTransferObject sender )
		{
			ResponseHandler.ResponseStart( ResponseType.eLanTransferDownloadProgressChanged, 0 );
			ResponseHandler.ResponseSetLongArgument( "percent", sender.PercentComplete );
			ResponseHandler.ResponseSetArgument( "filename", sender.Path );
			ResponseHandler.ResponseSetArgument( "identifier", sender.UniqueIdentifier );
			string details = "<empty>";
			if( sender.TotalSize > 0 && sender.CurrentBps >= 0 )
				details = String.Format( "{0} / {1} ({3}%) at {2:###,###,###,##0.00} KB/s", GetDisplayBytes( sender.CurrentPosition ), GetDisplayBytes( sender.TotalSize ), sender.CurrentBps / 1024.0, sender.PercentComplete );
			else
				details = String.Format( "{0}", GetDisplayBytes( sender.CurrentPosition ) );
			ResponseHandler.ResponseSetArgument( "statustext", details );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		/// <summary>
		/// The count is always 1. A null upload sends only the count and subscribes nothing.
		/// Uploads are not stored in any field, so the only references kept are the event
		/// subscriptions themselves.
		/// </summary>
		public void Status_SetP2PUpload( IDataTransferObject upload )
		{
			ResponseHandler.ResponseStart( ResponseType.eSetCurrentLanTransferUpload, 0 );
			ResponseHandler.ResponseSetIntArgument( "count", 1 );
			
			if( upload == null ) 
			{
			}
			else 
			{
				ResponseHandler.ResponseSetArgument( "filename", upload.Path );
				ResponseHandler.ResponseSetArgument( "identifier", upload.UniqueIdentifier );
			}
			
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			
			if( upload != null )
			{
				upload.ProgressChanged += new ProgressChangedDelegate( lanTransferUpload_ProgressChanged );
				upload.TransferFinished += new TransferFinishedDelegate( lanTransferUpload_TransferFinished );
			}
		}
		
		/// <summary>
		/// Mirror of lanTransferDownload_TransferFinished for uploads; it reports Size and removes
		/// its own upload handlers after the message completes.
		/// </summary>
		private void lanTransferUpload_TransferFinished( IDataTransferObject sender, bool didcomplete, TransferFailedReason reason )
		{
			ResponseHandler.ResponseStart( ResponseType.eLanTransferUploadTransferFinished, 0 );
			ResponseHandler.ResponseSetArgument( "filename", sender.Path );
			ResponseHandler.ResponseSetArgument( "identifier", sender.UniqueIdentifier );
			ResponseHandler.ResponseSetLongArgument( "size", sender.Size );
			if( didcomplete )
				ResponseHandler.ResponseSetIntArgument( "didcomplete", 1 );
			else
				ResponseHandler.ResponseSetIntArgument( "didcomplete", 0 );
			ResponseHandler.ResponseSetIntArgument( "reason", (int)reason );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();

			sender.TransferFinished -= new TransferFinishedDelegate( lanTransferUpload_TransferFinished );
			sender.ProgressChanged -= new ProgressChangedDelegate( lanTransferUpload_ProgressChanged );
		}
		
		/// <summary>
		/// Same status-text rules as lanTransfer_ProgressChanged, but sent as an upload progress
		/// message.
		/// </summary>
		private void lanTransferUpload_ProgressChanged( IDataTransferObject sender )
		{
			ResponseHandler.ResponseStart( ResponseType.eLanTransferUploadProgressChanged, 0 );
			ResponseHandler.ResponseSetLongArgument( "percent", sender.PercentComplete );
			ResponseHandler.ResponseSetArgument( "filename", sender.Path );
			ResponseHandler.ResponseSetArgument( "identifier", sender.UniqueIdentifier );
			string details = "<empty>";
			if( sender.TotalSize > 0 && sender.CurrentBps >= 0 )
				details = String.Format( "{0} / {1} ({3}%) at {2:###,###,###,##0.00} KB/s", GetDisplayBytes( sender.CurrentPosition ), GetDisplayBytes( sender.TotalSize ), sender.CurrentBps / 1024.0, sender.PercentComplete );
			else
				details = String.Format( "{0}", GetDisplayBytes( sender.CurrentPosition ) );
			ResponseHandler.ResponseSetArgument( "statustext", details );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		#endregion
		
		#region FocusWindows
		
		public void FocusWindows( IntPtr SearchParam, string SearchWindowText )
		{
		}
		
		#endregion
		
		#region Conflict
		/// <summary>
		/// Guards _conflictList, _nextConflictID and the resolve-and-batch sequence in
		/// ResolveConflict.
		/// </summary>
		private object _conflictLock;
		private static Dictionary<int, Conflict> _conflictList;
		private static int _nextConflictID;
		
		/// <summary>
		/// ContainsValue scans every stored conflict and compares each with the default equality of
		/// Conflict. AddConflict calls this while already holding _conflictLock; Monitor locks are
		/// re-entrant, so the nested lock does not block.
		/// </summary>
		public bool IsDuplicateConflict( Conflict conflict )
		{
			lock( _conflictLock )
			{
				if( _conflictList.ContainsValue( conflict ) ) return true;
				return false;
			}
		}

		/// <summary>
		/// A duplicate gets no new ID; the conflict dialog is shown again and the method returns.
		/// Otherwise the conflict is stored under the next ID, which is written back to the
		/// conflict so that ResolveConflict can find it. For example, the first conflicts receive
		/// 0, 1, 2 and so on.
		/// </summary>
		public void AddConflict( Conflict conflict )
		{
			lock( _conflictLock )
			{
				Logging.LogDetail( "UIHandler AddConflict {0} [{1}]", conflict, conflict.Type );
				if( IsDuplicateConflict( conflict ) )
				{
					Logging.LogDetail( "UIHandler AddConflict duplicate ignored {0}", conflict );
					Facade.ShowConflictDialog();
					return;
				}
				int keyID = _nextConflictID;
				_conflictList[ keyID ] = conflict;
				conflict.ConflictID = keyID;
				_nextConflictID++;
				// The counter wraps to 0 when it reaches int.MaxValue, so that value is never used
				// as an ID. The indexer assignment above would replace any entry still held under
				// a reused ID.
				if( _nextConflictID == int.MaxValue ) 
					_nextConflictID = 0;
				Facade.AddConflict( conflict );
			}
		}
		
		/// <summary>
		/// Collects resolved conflicts until the dictionary becomes empty; ResolveConflict then
		/// hands them over together and clears this list.
		/// </summary>
		private ArrayList _resolvedConflicts;
		
		/// <summary>
		/// An unknown ID, such as one that was already resolved, is logged and ignored. A conflict
		/// type not handled by the switch keeps its existing Resolution but is still moved to the
		/// resolved list.
		/// </summary>
		public void ResolveConflict( int conflictID, ConflictResolutionType resolution )
		{
			lock( _conflictLock )
			{
				Logging.LogDetail( "UIHandler ResolveConflict {0}, {1}", conflictID, resolution );
				Conflict conflict;
				_conflictList.TryGetValue( conflictID, out conflict );
				if( conflict == null )
				{
					Logging.LogDetail( "UIHandler ResolveConflict couldn't find conflict {0}, {1}", conflictID, resolution );
					return;
				}
				
				switch( conflict.Type )
				{
				case ConflictType.Parent:
					{
						ResolveParentConflict( conflict, resolution );
					}
					break;
					
				case ConflictType.Name:
					{
						ResolveNameConflict( conflict, resolution );
					}
					break;
					
				case ConflictType.Content:
					{
						ResolveContentConflict( conflict, resolution );
					}
					break;
					
				case ConflictType.Type:
					{
						ResolveTypeConflict( conflict, resolution );
					}
					break;

				case ConflictType.LocationClash:
					{
						ResolveLocationClashConflict( conflict, resolution);	
					}	
					break;

				case ConflictType.SingleLocationClash:
					{
						ResolveSingleLocationClashConflict( conflict, resolution);
					}
						break;
					
				}
				
				_resolvedConflicts.Add( conflict );
				
				_conflictList.Remove( conflictID );
				
				Logging.LogDetail( "ConflictsDialogResolveConflicts _resolvedConflicts {0}", _resolvedConflicts.Count );

				// The batch goes to the session only when the last open conflict is resolved. The
				// resolved list is copied into a typed list first and then cleared. The session
				// call runs while _conflictLock is still held.
				if( _conflictList.Count == 0 )
				{
					Logging.LogDetail( "ConflictsDialogResolveConflicts {0}", _conflictList.Count );
					ArrayList arrayListcopy = (ArrayList)_resolvedConflicts.Clone();
					List< Conflict > listcopy = new List< Conflict >();
					for( int i = 0; i < arrayListcopy.Count; ++i )
						listcopy.Add( arrayListcopy[ i ] as Conflict );
					Startup.UserSession.ConflictsDialogResolveConflicts( listcopy );
					_resolvedConflicts.Clear();
				}
			}
		}
		
		/// <summary>
		/// TakeClient clones the client file, applies the client's suggested name and takes a copy
		/// of the server's RowVersion array, so the resolution does not share the server's buffer.
		/// ServerFile.RowVersion therefore must not be null in that case. Any other resolution
		/// value is treated as TakeServer, using the server's suggested name.
		/// </summary>
		private void ResolveParentConflict( Conflict conflict, ConflictResolutionType resolution )
		{
			if( resolution == ConflictResolutionType.TakeClient )
			{
				conflict.Resolution = conflict.ClientFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient;
				conflict.Resolution.RowVersion = (byte[])conflict.ServerFile.RowVersion.Clone();
				conflict.ResolutionType = ConflictResolutionType.TakeClient;
			}
			else
			{
				conflict.Resolution = conflict.ServerFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionServer;
				conflict.ResolutionType = ConflictResolutionType.TakeServer;
			}
		}
		
		/// <summary>
		/// Same result as ResolveParentConflict, with the chosen name also logged; the first log
		/// placeholder is always filled with an empty string.
		/// </summary>
		private void ResolveNameConflict( Conflict conflict, ConflictResolutionType resolution )
		{
			if( resolution == ConflictResolutionType.TakeClient )
			{
				Logging.LogDetail( "UIHandler ResolveConflict {0}, {1} --> {2}", "", resolution, conflict.NameSuggestionClient );
				conflict.Resolution = conflict.ClientFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient;
				conflict.Resolution.RowVersion = (byte[])conflict.ServerFile.RowVersion.Clone();
				conflict.ResolutionType = ConflictResolutionType.TakeClient;
			}
			else
			{
				Logging.LogDetail( "UIHandler ResolveConflict {0}, {1} --> {2}", "", resolution, conflict.NameSuggestionServer );
				conflict.Resolution = conflict.ServerFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionServer;
				conflict.ResolutionType = ConflictResolutionType.TakeServer;
			}
		}
		
		/// <summary>
		/// MoveClient renames the client copy and rebuilds its path from the directory of its
		/// original path. For example, "docs/report.txt" with the suggestion "report (2).txt"
		/// becomes "docs/report (2).txt" on a '/' platform, because Path.Combine uses the platform
		/// separator. The server branch also takes the client's suggested name but keeps the server
		/// path as it is.
		/// </summary>
		private void ResolveTypeConflict( Conflict conflict, ConflictResolutionType resolution )
		{
			if( resolution == ConflictResolutionType.MoveClient )
			{
				conflict.ResolutionType = ConflictResolutionType.MoveClient;
				conflict.Resolution = conflict.ClientFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient;
				conflict.Resolution.Path = Path.Combine( Path.GetDirectoryName( conflict.Resolution.Path ), conflict.Resolution.Name );
			}
			else
			{
				conflict.ResolutionType = ConflictResolutionType.MoveServer;
				conflict.Resolution = conflict.ServerFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient;
			}
		}
		
		/// <summary>
		/// Any resolution other than TakeClient or TakeServer produces CreateDuplicate: a server
		/// copy renamed to the client's suggested name.
		/// </summary>
		private void ResolveContentConflict( Conflict conflict, ConflictResolutionType resolution )
		{
			if( resolution == ConflictResolutionType.TakeClient )
			{
				conflict.Resolution = conflict.ClientFile.Clone();
				conflict.ResolutionType = ConflictResolutionType.TakeClient;
			}
			else if( resolution == ConflictResolutionType.TakeServer )
			{
				conflict.Resolution = conflict.ServerFile.Clone();
				conflict.ResolutionType = ConflictResolutionType.TakeServer;
			}
			else
			{
				conflict.Resolution = conflict.ServerFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient;
				conflict.ResolutionType = ConflictResolutionType.CreateDuplicate;
			}
		}
		
		/// <summary>
		/// Both branches use the client's suggested name, and neither changes the Path; only the
		/// source file and the ResolutionType differ.
		/// </summary>
		private void ResolveLocationClashConflict(Conflict conflict, ConflictResolutionType resolution)
		{
			if (resolution == ConflictResolutionType.MoveClient)
			{
				conflict.Resolution = conflict.ClientFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient;
				conflict.ResolutionType = ConflictResolutionType.MoveClient ;
			}
			else 
			{
				conflict.Resolution = conflict.ServerFile.Clone();
				conflict.Resolution.Name = conflict.NameSuggestionClient ;
				conflict.ResolutionType = ConflictResolutionType.MoveServer;
			}
		}
		
		
		/// <summary>
		/// The resolution argument is ignored; the result is always a renamed client copy marked
		/// MoveClient.
		/// </summary>
		private void ResolveSingleLocationClashConflict(Conflict conflict, ConflictResolutionType resolution)
		{
			conflict.Resolution = conflict.ClientFile.Clone();
			conflict.Resolution.Name = conflict.NameSuggestionClient;
			conflict.ResolutionType = ConflictResolutionType.MoveClient ;
		}

		private void ConflictDialogClosed( object sender, EventArgs e )
		{
		}
		
		#endregion
		
		#region BackupFolders
		
		public void ShowManageBackups()
		{
		}
		
		private void OnCancelBackupFolders( object sender, EventArgs e )
		{
		}

		#endregion
		
		#region SendLog
		
		private object _sendloglock;
		
		public void ShowSendLog( Action<String> sendlog )
		{
		}
		
		/// <summary>
		/// progress is passed through as the "percent" argument without any range check.
		/// </summary>
		public void SendLog_SetZipProgress( int progress )
		{
			ResponseHandler.ResponseStart( ResponseType.eSendLogProgress, 0 );
			ResponseHandler.ResponseSetIntArgument( "percent", progress );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void SendLog_ShowErrorMessage()
		{
			ResponseHandler.ResponseStart( ResponseType.eSendLogShowError, 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void SendLog_ShowWarningMessage()
		{
			ResponseHandler.ResponseStart( ResponseType.eSendLogShowWarning, 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void CloseSendLogDialog()
		{
			ResponseHandler.ResponseStart( ResponseType.eSendLogClose, 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		#endregion
		
		#region Share
		
		private object _sharelock = new object();
		
		public void ShowShareDialog( GardaliaFileData[] files, string shareformat, string username, 
			string basedomain, string sharingsubdomain, bool showTeamFolders, bool IsBusinessUser )
		{

		}
		
		private void OnShareLinkClicked( string sharelink )
		{
		}
		
		private void OnShareDialogClosed( object sender, CancelEventArgs e )
		{
		}
		
		#endregion
		
		#region Update
		
		public void UpdateDialog_UpdateVersion( string newversion, bool minimum )
		{
		}
		
		public bool UpdateDialog_ShowDialog( string newversion, bool minimum )
		{
			return false;
		}
		
		public void CloseUpdateDialog()
		{
		}
		
		#endregion
		
		#region IntegrityCheck
		
		private object _updateLock;
		
		/// <summary>
		/// "continued" is sent as 1 or 0; ReRunIntegrityCheck sends the same message with 0.
		/// </summary>
		public void ShowIntegrityCheckDialog( bool continued )
		{
			ResponseHandler.ResponseStart( ResponseType.eIntegrityRunCheck, 0 );
			if( continued )
				ResponseHandler.ResponseSetIntArgument( "continued", 1 );
			else
				ResponseHandler.ResponseSetIntArgument( "continued", 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		public void ReRunIntegrityCheck()
		{
			ResponseHandler.ResponseStart( ResponseType.eIntegrityRunCheck, 0 );
			ResponseHandler.ResponseSetIntArgument( "continued", 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		public void IntegrityCheck_ShowConnectionError()
		{
			ResponseHandler.ResponseStart( ResponseType.eIntegrityCheckShowConnectionError, 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		public void IntegrityCheck_WaitForInput()
		{
		}
		
		/// <summary>
		/// Unlike the other messages, this one is executed with ResponseExecuteInt; any nonzero
		/// result gives true.
		/// </summary>
		public bool IntegrityCheck_ShowAccountError()
		{
			ResponseHandler.ResponseStart( ResponseType.eIntegrityCheckShowAccountError, 0 );
			int result = ResponseHandler.ResponseExecuteInt();
			ResponseHandler.ResponseExecuteCompleted();
			return result != 0;
		}
		
		public void IntegrityCheck_UpdateProgress( int percent )
		{
			// The int is converted to uint unchecked, so a negative value wraps; for example, -1
			// becomes 4,294,967,295.
			Facade.IntegrityCheckSetProgress( (uint)percent );
		}
		
		public void IntegrityCheck_SetUnknownProgress( bool enable )
		{
		}
		
		public void IntegrityCheck_UpdateStatus( string status )
		{
			ResponseHandler.ResponseStart( ResponseType.eIntegrityCheckUpdateStatus, 0 );
			ResponseHandler.ResponseSetArgument( "statustext", status );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		public void CloseIntegrityCheckDialog()
		{
			ResponseHandler.ResponseStart( ResponseType.eIntegrityCheckCloseDialog, 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		public void ShowIntegrityCheckResults( bool allDone, bool closeOnExit )
		{
			Logging.LogVerbose( "ShowIntegrityCheckResults, allDone {0}, closeOnExit {1}", allDone, closeOnExit );
			ResponseHandler.ResponseStart( ResponseType.eIntegrityCheckShowResults, 0 );
			ResponseHandler.ResponseSetIntArgument( "allDone", allDone ? 1 : 0 );
			ResponseHandler.ResponseSetIntArgument( "closeOnExit", closeOnExit ? 1 : 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		#endregion
		
		#region PreSync
		
		private object _presynclock;
		
		/// <summary>
		/// Starts as true so that PreSync_Visible is false and the item updates are ignored until
		/// PreSync_SetPanel runs.
		/// </summary>
		private bool preSyncFinished = true;
		
		public void PreSync_Finished()
		{
			// Facade is notified before the flag is set, so PreSync_SetTotalItems and
			// PreSync_CompleteItem stay active until the notification has returned.
			Facade.PreSyncFinished();
			preSyncFinished = true;
		}

		/// <summary>
		/// The panel argument is ignored; only Facade is told that pre-sync started, and the flag
		/// opens the item updates.
		/// </summary>
		public void PreSync_SetPanel( object pnl )
		{
			Facade.PreSyncStarted();
			preSyncFinished = false;
		}

		/// <summary>
		/// Ignored outside an active pre-sync. count is converted to ulong unchecked, so a negative
		/// value wraps to a very large number.
		/// </summary>
		public void PreSync_SetTotalItems( int count )
		{
			if( !preSyncFinished )
			{
				Facade.PreSyncSetTotalItems( (ulong)count );
			}
		}

		public void PreSync_CompleteItem( int count )
		{
			if( !preSyncFinished )
			{
				Facade.PreSyncItemCompleted( (ulong)count );
			}
		}
		
		private void ShowDialog( object state )
		{
		}
		
		#endregion
		
		#region ShowUIs
		
		/// <summary>
		/// Always returns null, so callers receive no progress object.
		/// </summary>
		public IFileProgress ShowUpdatingGardaliaDialog()
		{
			return null;
		}

		private void ShowUpdatingGardaliaDialog( object state )
		{
		}

		public void ShowClientIdentErrorDialog( string message )
		{
			ResponseHandler.ResponseStart( ResponseType.eShowClientIdentError, 0 );
			ResponseHandler.ResponseSetArgument( "title", "Gardalia" );
			ResponseHandler.ResponseSetArgument( "message", message );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void ShowInvalidAccountErrorDialog( Account acc, string basedomain )
		{
			ResponseHandler.ResponseStart( ResponseType.eShowInvalidAccountError, 0 );
			ResponseHandler.ResponseSetArgument( "subdomain", acc.SubDomain );
			ResponseHandler.ResponseSetArgument( "basedomain", basedomain );
			ResponseHandler.ResponseSetArgument( "autologin", acc.AutoLogin );
			ResponseHandler.ResponseSetIntArgument( "brandid", acc.BrandId );
			// Status is narrowed to short and then widened back for the int argument.
			ResponseHandler.ResponseSetIntArgument( "status", (short)acc.Status );
			ResponseHandler.ResponseSetArgument( "username", acc.Username );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void ShowClientOfflineErrorDialog()
		{
		}

		public void ShowFolderAlreadyBackedUpDialog( EventHandler ShowManageBackups, bool invalidFolder )
		{
		}
		
		public void ShowFileOptionsDialog( GardaliaFileData file, FileOpenOptions openoption, bool autostart,
			OpenOnlineFileDelegate openonlinefile, OpenFileDelegate openfile )
		{
		}

		public void ShowExternalFileOptionsDialog( int filecount, int foldercount, string[] paths, string driveRoot,
			IBackupSetProxy backupSetProxy,
			QueueForUpload queueforupload, EventHandler showhelp, CheckPathIsValidDelegate checkPath,
			OptionType type )
		{
		}
		
		#endregion
		
		#region Utilities
		
		/// <summary>
		/// Unit formats indexed by the number of times GetDisplayBytes divided by 1024: bytes, KB,
		/// MB, GB, then TB.
		/// </summary>
		readonly string[] _format =
	{ 
		"{0:###,##0} bytes",
		"{0:###,##0} KB",
		"{0:###,###,##0.00} MB",
		"{0:###,###,##0.00} GB",
		"{0:###,###,##0.00} TB",
	};
		
		/// <summary>
		/// Each pass divides by 1024 and truncates to two decimals through (long)(d * 100 / 1024) /
		/// 100.0, so values are rounded down. For example, 1,536,000 bytes becomes 1500.00 KB and
		/// then 1.46 MB. Values under 1024, including 0 and negatives, use the bytes format.
		/// </summary>
		private string GetDisplayBytes( long bytes )
		{
			var dBytes = Convert.ToDouble( bytes );
			int i;
			for( i = 0; i < _format.Length && dBytes >= 1024; i++, dBytes = (long)( dBytes * 100 / 1024 ) / 100.0 )
			{
				// do nothing
			}
			return String.Format( _format[ i ], dBytes );
		}
		
		/// <summary>
		/// Treats the dictionary as a set, so only the keys matter; each relative path is reported
		/// once per process, and repeated calls with the same path send nothing. The lock is taken
		/// on the static dictionary itself, so it is shared by every instance.
		/// </summary>
		public void ShowPathTooLong( string relativePath )
		{
			lock( _pathToLongDictionary )
			{
				if( !_pathToLongDictionary.ContainsKey( relativePath ) )
				{
					_pathToLongDictionary[ relativePath ] = String.Empty;
					ResponseHandler.ResponseStart( ResponseType.eBriefcasePathTooLong, 0 );
					ResponseHandler.ResponseSetArgument( "filename", relativePath );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
				}
			}
		}
		
		public string GetResourceString( string resourceName, string defaultValue )
		{
			return _usersession.GetResourceString( resourceName, defaultValue );
		}
		
		/// <summary>
		/// Static and created once by the constructor; it is never cleared here, so reported paths
		/// stay suppressed.
		/// </summary>
		private static Dictionary< string, string > _pathToLongDictionary;
		private UserSession _usersession;
		/// <summary>
		/// The three tracked transfer slots. Each is replaced by its Status_Set* method, which
		/// detaches the old object before storing the new one.
		/// </summary>
		private IDataTransferObject _currentUpload;
		private IDataTransferObject _currentDownload;
		private IDataTransferObject _currentBackupUpload;
	}
		
		#endregion
}
