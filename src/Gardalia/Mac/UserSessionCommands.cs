/*
 * Turns commands from the host app into calls on the running user session and sends results back,
 * either as return values or as responses built through ResponseHandler. Each instance holds one
 * CommandType, and the four Execute methods switch on it, reading their inputs by key from the
 * inherited parameters table. Most commands return 0, an empty string or null when
 * Startup.UserSession is null. Every response in this class follows the same order: ResponseStart,
 * any ResponseSet…Argument calls, ResponseExecute, then ResponseExecuteCompleted. Two static
 * dictionaries are shared by all instances. _transferList keeps open-file transfers until their
 * finish handler removes them, which lets AbortTransfer find them. _fileProgressList holds a
 * progress handler only while the session call it serves is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Gardalia.Mac;
using Gardalia.Interfaces;
using Gardalia.Objects;
using LanveVan;
using System.Collections;

namespace Gardalia.Mac
{
	/// <summary>
	/// Calling an Execute method that has no case for the stored command type returns that method's
	/// default: 0, "Unimplemented" or null.
	/// </summary>
	public class UserSessionCommands : Command
	{
		/// <summary>
		/// Set once in the constructor, and each Execute method switches on it, so one instance
		/// serves exactly one command.
		/// </summary>
		CommandType commandType;
		/// <summary>
		/// Open-file transfers keyed by GardaliaFileData.Id. That same Id is sent to the app as
		/// "identifier" and comes back to AbortTransfer. An entry is added in DoOpenFileOperation
		/// and removed by the matching finish handler. While it is present, a second open of the
		/// same file cannot register again.
		/// </summary>
		public static Dictionary<string,IDataTransferObject> _transferList;
		static Gardalia.Interfaces.IBackupSetProxy _backupSetProxy;
		/// <summary>
		/// Progress handlers keyed by the int identifier the app supplies. Each one lives here only
		/// while the session call that reports through it is running, and the command removes it
		/// afterwards.
		/// </summary>
		public static Dictionary<int, IFileProgress> _fileProgressList;
		
		/// <summary>
		/// Unit formats indexed by how many times GetDisplayBytes divided by 1024: bytes, KB, MB,
		/// GB, TB. Only the MB and larger entries show two decimals.
		/// </summary>
		private string[] _downloadFormat = new string[] {"{0:###,###} bytes", "{0:###,###} KB", "{0:###,###,###.00} MB", "{0:###,###,###.00} GB", "{0:###,###,###.00} TB"};
		
		/// <summary>
		/// The static tables are created on the first construction and reused by every later
		/// instance, so their contents outlive single commands.
		/// </summary>
		public UserSessionCommands( CommandType type )
		{
			commandType= type;
			if(_transferList==null)
				_transferList=new Dictionary<string,IDataTransferObject>();
			if(_fileProgressList==null)
				_fileProgressList= new Dictionary<int,IFileProgress>();
		}
	
		#region implemented abstract members of Command
		/// <summary>
		/// Dispatch for int results. Queries return 1 for true and 0 for false. Commands run only
		/// for their side effects return 0, and the strings from the URL getters are thrown away
		/// here. The four queue-size types always answer 0, as does any type without a case.
		/// </summary>
		public override int Execute ()
		{
			switch( commandType )
			{
			case CommandType.eIsDownloadsPaused:
				return IsDownloadsPaused();
			case CommandType.eIsUploadsPaused:
				return IsUploadsPaused();
			case CommandType.ePauseResumeDownloads:
				PauseResumeDownloads();
				break;
			case CommandType.ePauseResumeUploads:
				PauseResumeUploads();
				break;
			case CommandType.eStopUserSession:
				StopUserSession();
				break;
			case CommandType.eGetUpdateAccountURL:
				GetUpdateAccountURL();
				break;
			case CommandType.eGetOptionsHelpURL:
				GetOptionsHelpURL();
				break;
			case CommandType.eGetSecurityExplanationURL:
				GetSecurityExplanationURL();
				break;
			case CommandType.eSendProblemReport:
				SendProblemReport();
				break;
			case CommandType.eStartMainAsync:
				StartMainAsync();
				break;
			case CommandType.eMakeFilesOnline:
				MakeFilesOnline();
				break;
			case CommandType.eMakeFilesLocal:
				MakeFilesLocal();
				break;
			case CommandType.eDoOpenFileOperation:
				DoOpenFileOperation();
				break;
			case CommandType.eAbortTransfer:
				AbortTransfer();
				break;
			case CommandType.eShareFiles:
				ShareFiles();
				break;
			case CommandType.eStopSharingFiles:
				StopSharingFiles();
				break;
			case CommandType.eIsBackupsPaused:
				return IsBackupsPaused();
			case CommandType.ePauseResumeBackups:
				PauseResumeBackups();
				break;
			case CommandType.eQueueForUpload:
				QueueFilesForUpload();
				break;
			case CommandType.eUpdateBandwidth:
				UpdateBandwidth();
				break;
			case CommandType.eReloadPriority:
				ReloadPriority();
				break;
			case CommandType.eGetBackupUploadQueueSize:
				return 0;
			case CommandType.eGetBriefcaseUploadQueueSize:
				return 0;
			case CommandType.eGetBriefcaseDownloadQueueSize:
				return 0;
			case CommandType.eGetLanTransferQueueSize:
				return 0;
			case CommandType.eUpdateP2PState:
				UpdateP2PState();
				break;
			case CommandType.eP2PChangePeerEnabledState:
				P2PChangePeerEnabledState();
				break;
			case CommandType.eUpdateShareInfo:
				UpdateShareInfo();
				break;
			case CommandType.eUpdateBusinessShareInfo:
				GetBusinessShareDetails();
				break;
			case CommandType.eCreateBusinessShare:
				CreateBusinessShare();
				break;
			case CommandType.eAddFileComment:
				return AddFileComment();
			case CommandType.eRemoveFileComment:
				return RemoveFileComment();
			case CommandType.eEncryptBriefcaseChanged:
				return EncryptBriefcaseChanged();
			case CommandType.eUpdateRunningServices:
				return UpdateRunningServices();
			}
			return 0;
		}
		
		/// <summary>
		/// Dispatch for string results. URL getters yield "" when there is no session. The queue
		/// item types, and any type without a case, end at "Unimplemented".
		/// </summary>
		public override string ExecuteStringResponse ()
		{
			switch( commandType )
			{
			case CommandType.eGetUpdateAccountURL:
				return GetUpdateAccountURL();
			case CommandType.eGetOptionsHelpURL:
				return GetOptionsHelpURL();
			case CommandType.eGetSecurityExplanationURL:
				return GetSecurityExplanationURL();
			case CommandType.eGetShareURLFormat:
				return GetShareURLFormat();
			case CommandType.eGetOpenWebPortalURL:
				return GetOpenWebPortalURL();
			case CommandType.eGetBUExclusionPagelURL:
				return GetBackupExclusionsPageURL();
			case CommandType.eGetBackupUploadQueueItemAt:
				break;
			case CommandType.eGetBriefcaseUploadQueueItemAt:
				break;
			case CommandType.eGetBriefcaseDownloadQueueItemAt:
				break;
			case CommandType.eGetLanTransferQueueItemAt:
				break;
			case CommandType.eGetFolderIcon:
				return GetFolderIcon();
			}
			return "Unimplemented";
		}
		
		/// <summary>
		/// Only the address-book command has an array result; every other type gives null.
		/// </summary>
		public override string[] ExecuteArrayResponse(){
			switch( commandType )
			{
			case CommandType.eGetShareAddressBook:
				return GetShareAddressBook();
			}
			return null;
		}
		
		/// <summary>
		/// Dispatch for object results: the comment list or the remaining crypto count. Other types
		/// give null.
		/// </summary>
		public override object ExecuteObjectResponse(){
			switch( commandType )
			{
				case CommandType.eRetrieveFileComments:
					return RetrieveFileComments();
				case CommandType.eGetCryptoRemaining:
					return GetCryptoRemaining();
			}
			return null;
		}
		#endregion
		
		
		/// <summary>
		/// Returns 1 only when a session existed and was asked to refresh its services, and 0 when
		/// there was none.
		/// </summary>
		public int UpdateRunningServices(){
			if( Startup.UserSession == null ) return 0;
			Startup.UserSession.UpdateRunningServices();
			return 1;
		}
		
		/// <summary>
		/// Returns 0 whether or not the session was notified, so the result does not tell the two
		/// cases apart.
		/// </summary>
		public int EncryptBriefcaseChanged()
		{
			if( Startup.UserSession == null ) return 0;
			Startup.UserSession.EncryptionChanged();
			return 0;
		}
		
		public int IsDownloadsPaused()
		{
			// A missing session answers 0, so the app sees it the same as "not paused"; the two
			// flag queries below behave the same way.
			if( Startup.UserSession == null ) return 0;
			if( Startup.UserSession.SynchronisationHandler.DownloadsPaused ) return 1;
			else return 0;
		}
		
		public int IsUploadsPaused()
		{
			if( Startup.UserSession == null ) return 0;
			if( Startup.UserSession.SynchronisationHandler.UploadsPaused ) return 1;
			else return 0;
		}
		
		public int IsBackupsPaused()
		{
			if( Startup.UserSession == null ) return 0;
			if( Startup.UserSession.SynchronisationHandler.BackupUploadsPaused ) return 1;
			else return 0;
		}
		
		public void PauseResumeDownloads()
		{
			if( Startup.UserSession == null ) return;
			Startup.UserSession.SynchronisationHandler.PauseDownloadQueue();
		}
		
		public void PauseResumeUploads()
		{
			if( Startup.UserSession == null ) return;
			Startup.UserSession.SynchronisationHandler.PauseUploadQueue();
		}
		
		public void PauseResumeBackups()
		{
			if( Startup.UserSession == null ) return;
			Startup.UserSession.SynchronisationHandler.PauseBackupUploadQueue();
		}
		
		/// <summary>
		/// The eShutdownFinished response is sent on every path. With no session it goes out
		/// straight away. Otherwise it goes out after Startup.Stop, even when Stop throws, because
		/// that exception is only logged. The app therefore gets one finish notification per stop
		/// request.
		/// </summary>
		public void StopUserSession()
		{
			if( Startup.UserSession == null ) 
			{
				ResponseHandler.ResponseStart( ResponseType.eShutdownFinished, 0 );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			else
			{
				try
				{
				Startup.Stop();
				}
				catch (Exception ex){Logging.LogNormal("StopUserSession exception {0}",ex.ToString());}
				ResponseHandler.ResponseStart( ResponseType.eShutdownFinished, 0 );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
		}
		
		public string GetUpdateAccountURL()
		{
			if( Startup.UserSession == null ) return "";
			return Startup.UserSession.GetUpdateAccountURL();
		}
		
		public string GetOptionsHelpURL()
		{
			if( Startup.UserSession == null ) return "";
			string helptabid = (string)parameters[ "helpTabID" ];
			return Startup.UserSession.GetOptionsHelpURL( helptabid );
		}
		
		public string GetSecurityExplanationURL()
		{
			if( Startup.UserSession == null ) return "";
			return Startup.UserSession.GetSecurityExplanationURL();
		}
		
		public void SendProblemReport()
		{
			if( Startup.UserSession == null ) return;
			string message = (string)parameters[ "message" ];
			Startup.UserSession.SendLog( message );
		}
		
		/// <summary>
		/// Unlike most commands here, this one does not check Startup.UserSession first.
		/// </summary>
		public void StartMainAsync()
		{
			Startup.MainAsyncStart();
		}
		
		public string GetFolderIcon()
		{
			string path = (string)parameters[ "path" ];
			return Startup.UserSession.MetadataHandler.GetIconPathForDesktopIni( path );
		}

		/// <summary>
		/// The progress handler is registered under the app's identifier before OnKeepFileOnline
		/// runs and removed right after, so a lookup in _fileProgressList finds it only during that
		/// call. A second command with the same identifier would replace the entry, because the
		/// Dictionary indexer overwrites rather than throws.
		/// </summary>
		public void MakeFilesOnline()
		{
			int identifier = (int)parameters[ "identifier" ];
			FileProgressHandler fileProgress = new FileProgressHandler( identifier );
			_fileProgressList[ identifier ] = fileProgress;
			string[] filelist = (string[])parameters[ "filelist" ];
			Startup.UserSession.OnKeepFileOnline( fileProgress, filelist );
			_fileProgressList.Remove( identifier );
		}
		
		/// <summary>
		/// Follows the same registration pattern as MakeFilesOnline, with OnStoreFileLocally doing
		/// the work.
		/// </summary>
		public void MakeFilesLocal()
		{
			int identifier = (int)parameters[ "identifier" ];
			FileProgressHandler fileProgress = new FileProgressHandler( identifier );
			_fileProgressList[ identifier ] = fileProgress;
			string[] filelist = (string[])parameters[ "filelist" ];
			Startup.UserSession.OnStoreFileLocally( fileProgress, filelist );
			_fileProgressList.Remove( identifier );
		}
		
		public void DoOpenFileOperation()
		{
			string filename = (string)parameters[ "filename" ];
			FileOpenOptions options = (FileOpenOptions)parameters[ "options" ];
			// Only the value 1 turns on always; any other number leaves it false.
			int alwaysuseselection = (int)parameters[ "alwaysuseselection" ];
			bool always = false;
			if( alwaysuseselection == 1 ) always = true;
			bool fallbackOffline;
			// Transfers are paused before the open. The finally block resumes them on every exit,
			// including the early returns below and any exception thrown by OnOpenOnlineFile.
			try{
				Startup.UserSession.SynchronisationHandler.PauseTransfers();
				IDataTransferObject tran = Startup.UserSession.OnOpenOnlineFile( filename, options, always, out fallbackOffline );
				// A null result means no transfer was started, and control then goes straight to
				// the offline check after the finally block.
				if( tran != null )
				{
					// file is being downloaded, so we need to report progress to the app
					try
					{
						GardaliaFileData targetFile = Startup.UserSession.MetadataHandler.GetFileDataByPath( filename );
						// A second open of a file that is already transferring returns quietly.
						// The first registration and its handlers keep reporting.
						if( _transferList.ContainsKey( targetFile.Id ) )
						{
							return;
						}
						_transferList[targetFile.Id]=tran;
						// The app gets a start response carrying the file Id as identifier before
						// the handlers are attached, and later progress and finish responses use
						// the same identifier. Returning here skips the offline branch.
						if( options == FileOpenOptions.OpenLocal )
						{
							ResponseHandler.ResponseStart( ResponseType.eDownloadProgressStart, 0 );
							ResponseHandler.ResponseSetArgument( "filename", filename );
							ResponseHandler.ResponseSetArgument( "identifier", targetFile.Id );
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
							tran.TransferFinished += DownloadTransferFinished;
							tran.ProgressChanged += DownloadProgressChanged;
							return;
						}
						// UploadNow mirrors the download path, using the upload response types and
						// handlers. For any other option the transfer stays in _transferList but
						// gets no progress handlers.
						if( options == FileOpenOptions.UploadNow )
						{
							ResponseHandler.ResponseStart( ResponseType.eUploadProgressStart, 0 );
							ResponseHandler.ResponseSetArgument( "filename", filename );
							ResponseHandler.ResponseSetArgument( "identifier", targetFile.Id );
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
							tran.TransferFinished += UploadTransferFinished;
							tran.ProgressChanged += UploadProgressChanged;
							return;
						}
					}
					catch (Exception ex){Logging.LogVerbose("DoOpenFileOperation exception {0}", ex.ToString());}
				}
			}
			finally{
				Startup.UserSession.SynchronisationHandler.ResumeTransfers();
			}
			// fallbackOffline is set by OnOpenOnlineFile. The app gets an offline response
			// matching the option, and none for other options.
			if( fallbackOffline )
			{
				if( options == FileOpenOptions.OpenLocal )
				{
					ResponseHandler.ResponseStart( ResponseType.eDownloadOffline, 0 );
					ResponseHandler.ResponseSetArgument( "filename", filename );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
				}
				if( options == FileOpenOptions.UploadNow )
				{
					ResponseHandler.ResponseStart( ResponseType.eUploadOffline, 0 );
					ResponseHandler.ResponseSetArgument( "filename", filename );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
				}
			}
		}
		
		/// <summary>
		/// Builds one progress update. Example: CurrentBps 2048 gives 2048/1024 = 2, sent as "2.00
		/// %@". Position 2,048 of 5,242,880 bytes gives "2 KB / 5.00 MB", and PercentComplete 40
		/// gives "%@ 40%%". The %@ and %% sequences mean nothing to string.Format, so they reach
		/// the app as written.
		/// </summary>
		private void DownloadProgressChanged( IDataTransferObject sender )
		{
			string downloaded = string.Format( "{0} / {1}", GetDisplayBytes( sender.CurrentPosition ), GetDisplayBytes( sender.TotalSize ) );
			// The file is looked up by path on every event to recover the Id the app knows it by.
			GardaliaFileData targetFile = Startup.UserSession.MetadataHandler.GetFileDataByPath( sender.Path );
			ResponseHandler.ResponseStart( ResponseType.eDownloadProgressUpdate, 0 );
			ResponseHandler.ResponseSetArgument( "identifier", targetFile.Id );
			ResponseHandler.ResponseSetIntArgument( "percent", sender.PercentComplete);
			ResponseHandler.ResponseSetArgument( "speed", string.Format( "{0:###,###,###,##0.00} %@", sender.CurrentBps/1024d ) );
			ResponseHandler.ResponseSetArgument( "position", downloaded );
			ResponseHandler.ResponseSetArgument( "download", string.Format( "%@ {0}%%", sender.PercentComplete ) );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		/// <summary>
		/// First unsubscribes both handlers so this transfer object stops calling into the class.
		/// It then sends the finish response, with didcomplete as 1 or 0 and the failure reason as
		/// its number, and frees the file's slot in _transferList. Only a completed download is
		/// opened afterwards.
		/// </summary>
		private void DownloadTransferFinished( IDataTransferObject sender, bool didcomplete, TransferFailedReason reason )
		{
			Logging.LogVerbose("DownloadTransferFinished (path = \"{0}\", didcomplete = {1}, reason = {2})", sender.Path, didcomplete, reason);
			GardaliaFileData targetFile = Startup.UserSession.MetadataHandler.GetFileDataByPath( sender.Path );
			sender.TransferFinished -= DownloadTransferFinished;
			sender.ProgressChanged -= DownloadProgressChanged;
			ResponseHandler.ResponseStart( ResponseType.eDownloadProgressFinished, 0 );
			ResponseHandler.ResponseSetArgument( "identifier", targetFile.Id );
			ResponseHandler.ResponseSetIntArgument( "didcomplete", didcomplete?1:0 );
			ResponseHandler.ResponseSetIntArgument( "reason", (int)reason );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			_transferList.Remove( targetFile.Id );
			if( didcomplete )
			{
				Logging.LogVerbose("DownloadTransferFinished: opening \"{0}\"...", sender.Path);
				Startup.UserSession.OpenFile( targetFile );
			}
		}
		
		/// <summary>
		/// Upload counterpart of DownloadProgressChanged. It reuses the "download" argument name
		/// for its "Uploaded n%%" text, so the app reads both kinds of update from the same keys.
		/// </summary>
		private void UploadProgressChanged( IDataTransferObject sender )
		{
			string uploaded = string.Format( "{0} / {1}", GetDisplayBytes( sender.CurrentPosition ), GetDisplayBytes( sender.TotalSize ) );
			GardaliaFileData targetFile = Startup.UserSession.MetadataHandler.GetFileDataByPath( sender.Path );
			ResponseHandler.ResponseStart( ResponseType.eUploadProgressUpdate, 0 );
			ResponseHandler.ResponseSetArgument( "identifier", targetFile.Id );
			ResponseHandler.ResponseSetIntArgument( "percent", sender.PercentComplete);
			ResponseHandler.ResponseSetArgument( "speed", string.Format( "{0:###,###,###,##0.00} %@", sender.CurrentBps/1024d ) );
			ResponseHandler.ResponseSetArgument( "position", uploaded );
			ResponseHandler.ResponseSetArgument( "download", string.Format( "Uploaded {0}%%", sender.PercentComplete ) );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		/// <summary>
		/// Same teardown as DownloadTransferFinished, but nothing is opened afterwards.
		/// </summary>
		private void UploadTransferFinished( IDataTransferObject sender, bool didcomplete, TransferFailedReason reason )
		{
			GardaliaFileData targetFile = Startup.UserSession.MetadataHandler.GetFileDataByPath( sender.Path );
			sender.TransferFinished -= UploadTransferFinished;
			sender.ProgressChanged -= UploadProgressChanged;
			ResponseHandler.ResponseStart( ResponseType.eUploadProgressFinished, 0 );
			ResponseHandler.ResponseSetArgument( "identifier", targetFile.Id );
			ResponseHandler.ResponseSetIntArgument( "didcomplete", didcomplete?1:0 );
			ResponseHandler.ResponseSetIntArgument( "reason", (int)reason );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			_transferList.Remove( targetFile.Id );
		}
		
		/// <summary>
		/// Divides by 1024 while the value is at least 1024, keeping two decimals after each step,
		/// then formats with the unit matching the number of divisions. Example: 1,500,000 becomes
		/// 1464.84 after one step and 1.43 after a second, giving "1.43 MB". A value of 500 stays
		/// "500 bytes".
		/// </summary>
		private string GetDisplayBytes(long bytes) 
		{
			double display = bytes;
			int index = 0;
			// Each step computes (long)(100 * display / 1024) / 100, so digits past two decimals
			// are dropped rather than rounded.
			for (; index < _downloadFormat.Length && display >= 1024; display = ((long)(100 * display / 1024)) / 100d, index++);
			return string.Format(_downloadFormat[index], display);
		}
		
		/// <summary>
		/// The identifier is the file Id string sent with the progress-start response. HardAbort is
		/// called with false, and what that flag selects is up to the transfer object. An unknown
		/// Id or any exception, such as a failed cast of the parameter, is only logged.
		/// </summary>
		public void AbortTransfer()
		{
			try{
			string transferid = (string)parameters[ "identifier" ];
			if( _transferList.ContainsKey( transferid ) )
			{
				IDataTransferObject transfer = _transferList[transferid];
				if( transfer != null )
				{
					transfer.HardAbort(false);
				}
			}
			else
			{
				Logging.LogNormal( "AbortTransfer failed to find transfer for {0}", transferid );
			}
			}catch (Exception ex){Logging.LogNormal("AbortTransfer exception {0}", ex.ToString());}			
		}
		
		/// <summary>
		/// Creates one business share for the first path in filelist. It answers eSharedFilesDone
		/// with the new ShareID and ShareName, or eSharedFilesFailed. A missing session returns
		/// without sending any response.
		/// </summary>
		public void CreateBusinessShare()
		{
			Logging.LogVerbose("UserSessionCommands:CreateBusinessShare: begin...");
			try{
				if( Startup.UserSession == null ) return;
				string[] filelist = (string[])parameters[ "filelist" ];
				string sharename = (string)parameters[ "sharename" ];
				int sharetype = (int)parameters[ "sharetype" ];
				string[] firstnames = (string[])parameters[ "firstnames" ];
				string[] lastnames = (string[])parameters[ "lastnames" ];
				string[] emails = (string[])parameters[ "emails" ];
			
				string path = filelist[0];
				// A trailing ".ld" is dropped before the lookup, so "Plan.txt.ld" is looked up as
				// "Plan.txt". The error log below still shows the path as it was sent.
				if (path.EndsWith(".ld")) path = path.Substring(0, path.Length - ".ld".Length);
            
				GardaliaFileData lfd = Startup.UserSession.MetadataHandler.GetFileDataByPath( path );
				if( lfd == null )
				{
					Logging.LogError("UserSessionCommands:CreateBusinessShare: GetFileDataByPath \"{0}\" failed", filelist[0]);
					ResponseHandler.ResponseStart( ResponseType.eSharedFilesFailed, 0 );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
					return;
				}
			
				// firstnames, lastnames and emails are parallel arrays indexed together. The loop
				// is bounded by firstnames, so a shorter lastnames or emails array throws, and the
				// catch turns that into a failure response.
				List<AddressBookEntry> accountlist = new List<AddressBookEntry>();
				int n;
				for (n = 0; n < firstnames.Length; n++) {
                    accountlist.Add(new AddressBookEntry(firstnames[n], lastnames[n], emails[n]));
                }
				
				ShareDetails share = Startup.UserSession.SynchronisationHandler.CreateBusinessShare( lfd, sharename, (ShareType)sharetype, accountlist );
				if( share == null )
				{
					ResponseHandler.ResponseStart( ResponseType.eSharedFilesFailed, 0 );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
					return;
				}
				ResponseHandler.ResponseStart( ResponseType.eSharedFilesDone, 0 );
				ResponseHandler.ResponseSetLongArgument( "ShareID", share.ShareID );
				ResponseHandler.ResponseSetArgument( "ShareName", share.ShareName );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			catch (Exception ex){
				// Any exception, including a failed parameter cast or an empty filelist, ends in
				// eSharedFilesFailed.
				ResponseHandler.ResponseStart( ResponseType.eSharedFilesFailed, 0 );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
				Logging.LogError("ShareFiles failed exception {0}",ex.ToString());}
			Logging.LogVerbose("UserSessionCommands:CreateBusinessShare: done");
		}
		
		/// <summary>
		/// Shares several files at once. Paths are stripped of ".ld" and looked up. Paths without
		/// metadata are skipped without notice, so the share call may get fewer files than were
		/// sent, or none.
		/// </summary>
		public void ShareFiles()
		{
			try{
			if( Startup.UserSession == null ) return;
			string[] filelist = (string[])parameters[ "filelist" ];
			string[] addresslist = (string[])parameters[ "addresslist" ];
			int sharetype = (int)parameters[ "sharetype" ];
			int store = (int)parameters[ "store" ];
			bool privatestore=false;
			// Here store carries the private flag, and only 1 means true. Below, the same variable
			// is reused as an array index.
			if( store == 1 ) privatestore=true;
			string shareinguser = (string)parameters[ "message" ];			
			
			System.Collections.ArrayList filedatalist = new System.Collections.ArrayList();
			foreach (string filepath in filelist) {
                string path = filepath;
                if (path.EndsWith(".ld")) path = path.Substring(0, path.Length - ".ld".Length);
                GardaliaFileData chosen = Startup.UserSession.MetadataHandler.GetFileDataByPath(path);
                if (chosen != null) filedatalist.Add(chosen);
            }
			
			SharedFile[] sharedFile = Startup.UserSession.SynchronisationHandler.ShareFile( (GardaliaFileData[]) filedatalist.ToArray( typeof(GardaliaFileData)), (ShareType)sharetype, addresslist, shareinguser, privatestore );
			// A null or empty result from ShareFile is the only failure reported to the app.
			// Exceptions are only logged and send nothing.
			if( sharedFile == null || sharedFile.Length == 0 )
			{
				ResponseHandler.ResponseStart( ResponseType.eSharedFilesFailed, 0 );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
				return;
			}
			
			// Three arrays of equal length are built in the order of sharedFile, so index i in
			// sharelist, filelist and sharetypelist describes the same share. The file path comes
			// from reloading metadata by FileID, not from the request.
			string[] sharelist=new string[sharedFile.Length];
			store=0;
			foreach (SharedFile obj in sharedFile) {
				sharelist[store] = obj.ShareID.ToString();
				store++;
			}
			string[] retlist=new string[sharedFile.Length];
			store=0;
			GardaliaFileData lfd;
			foreach (SharedFile obj in sharedFile) {
				lfd = Startup.UserSession.MetadataHandler.LoadFileData(obj.FileID);
				retlist[store] = lfd.Path;
				store++;
			}
			string[] typelist=new string[sharedFile.Length];
			store=0;
			foreach (SharedFile obj in sharedFile) {
				// Share types go out as their short number written as text.
				typelist[store] = (short)obj.ShareType + "";
				store++;
			}			
			
			
			ResponseHandler.ResponseStart( ResponseType.eSharedFilesDone, 0 );
			ResponseHandler.ResponseSetStringArrayArgument( "sharelist", sharelist );
			ResponseHandler.ResponseSetStringArrayArgument( "filelist", retlist );
			ResponseHandler.ResponseSetStringArrayArgument( "sharetypelist", typelist );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			}
			catch (Exception ex){Logging.LogNormal("ShareFiles failed exception {0}",ex.ToString());}
		}
		
		public string GetShareURLFormat()
		{
			if( Startup.UserSession == null ) return "";
			return Startup.UserSession.GetShareURLFormat();
		}
		
		public string[] GetShareAddressBook()
		{
			if( Startup.UserSession == null ) return null;
			// Only the email address of each address book entry is returned, in the order the
			// handler gives.
			List<AddressBookEntry> addressbook = Startup.UserSession.SynchronisationHandler.GetAddressBook();
			List<string> stringlist = new List<string>();
			foreach( AddressBookEntry ent in addressbook )
				stringlist.Add( ent.EmailAddress );
			return stringlist.ToArray();
		}
		
		/// <summary>
		/// Returns a boxed long in every case, including 0 when the session or its metadata handler
		/// is missing, so callers can always unbox to long.
		/// </summary>
		public object GetCryptoRemaining()
		{
			if( Startup.UserSession == null ) return (long)(0);
			if( Startup.UserSession.MetadataHandler == null ) return (long)(0);
			// Only the value 1 passes true to GetCryptoRemaining; any other value passes false.
			int needsencrypting = (int)parameters[ "needsencrypting" ];
			bool isencrypting = false;
			if( needsencrypting == 1 ) isencrypting = true;
			long creamining = Startup.UserSession.MetadataHandler.GetCryptoRemaining( isencrypting );
			return creamining;
		}
		
		/// <summary>
		/// Paths are looked up exactly as sent, and those without metadata are skipped. The
		/// response carries val 1 or 0 from RemoveShare; an exception is only logged.
		/// </summary>
		public void StopSharingFiles()
		{
			if( Startup.UserSession == null ) return;
			try{
				string[] filelist = (string[])parameters[ "filelist" ];
				System.Collections.ArrayList filedatalist = new System.Collections.ArrayList();
				foreach( string filepath in filelist )
				{
					GardaliaFileData chosen = Startup.UserSession.MetadataHandler.GetFileDataByPath( filepath );
					if( chosen != null ) filedatalist.Add( chosen );
				}
				bool retval = Startup.UserSession.SynchronisationHandler.RemoveShare( (GardaliaFileData[]) filedatalist.ToArray( typeof(GardaliaFileData)) );
				ResponseHandler.ResponseStart( ResponseType.eStopSharingFilesDone, 0 );
				if( retval ) ResponseHandler.ResponseSetIntArgument( "val", 1 );
				else ResponseHandler.ResponseSetIntArgument( "val", 0 );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			catch (Exception ex){Logging.LogNormal("StopSharingFiles exception {0}",ex.ToString());}
		}

		/// <summary>
		/// Loads the business share attached to the first path's file. The app gets
		/// eUpdateShareInfoFailed with a status key (Error_ShareFileNotFound or
		/// Error_ShareLoadingInfo), or eUpdateShareInfoSuccess with the share's name and type plus
		/// the member lists.
		/// </summary>
		public void GetBusinessShareDetails()
		{
			string[] filelist = (string[])parameters[ "filelist" ];
			Logging.LogVerbose("UserSessionCommands:GetBusinessShareDetails: begin... ({0})", filelist[0]);
			string path = filelist[0];
			if(path.EndsWith(".ld"))path=path.Substring(0,path.Length - ".ld".Length);
			GardaliaFileData lfd = Startup.UserSession.MetadataHandler.GetFileDataByPath( path );
			if( lfd == null)
			{
				ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoFailed, 0 );
				ResponseHandler.ResponseSetArgument( "statustext", "Error_ShareFileNotFound" );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
				Logging.LogError("UserSessionCommands:GetBusinessShareDetails: failed (file not found)");
				return;
			}
			// These initial values are replaced by the out arguments of GetBusinessShareDetails.
			ShareDetails share = new ShareDetails();
			List<Account> accounts = new List<Account>();
			if( Startup.UserSession.SynchronisationHandler.GetBusinessShareDetails( lfd, out share, out accounts ) == false )
			{
				ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoFailed, 0 );
				ResponseHandler.ResponseSetArgument( "statustext", "Error_ShareLoadingInfo" );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
				Logging.LogError("UserSessionCommands:GetBusinessShareDetails: failed (sync handler failed)");
				return;
			}
			
			ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoSuccess, 0 );
			// A null name is sent as an empty string, and the type is sent as its short number.
			ResponseHandler.ResponseSetArgument( "ShareName", share.ShareName ?? "" );
			ResponseHandler.ResponseSetIntArgument( "ShareType", (short) share.ShareType );
			List<string> firstnames = new List<string>();
			List<string> lastnames = new List<string>();
			List<string> logins = new List<string>();
			// Builds three parallel arrays with one entry per account, in the handler's order. The
			// account Username is what goes out under "emails".
			foreach( Account acc in accounts )
			{
				firstnames.Add( acc.FirstName );
				lastnames.Add( acc.LastName );
				logins.Add( acc.Username );
			}
			ResponseHandler.ResponseSetStringArrayArgument("firstnames", firstnames.ToArray() );
			ResponseHandler.ResponseSetStringArrayArgument( "lastnames", lastnames.ToArray() );
			ResponseHandler.ResponseSetStringArrayArgument( "emails", logins.ToArray() );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			Logging.LogVerbose("UserSessionCommands:GetBusinessShareDetails: done");
		}
		
		/// <summary>
		/// Collects share info for the selected files and checks that they can be handled as one.
		/// An inherited share anywhere, or two different non-None share types, fails with a status
		/// key. Files without metadata are left out of the request.
		/// </summary>
		public void UpdateShareInfo()
		{
			ShareDetails[] details = null;
			string[] filelist = (string[])parameters[ "filelist" ];
			List<SharedFile> sharedfilelist = new List<SharedFile>();
			foreach( string filepath in filelist )
			{
				string path = filepath;
				if(path.EndsWith(".ld"))path=path.Substring(0,path.Length - ".ld".Length);
				GardaliaFileData lfd =
					Startup.UserSession.MetadataHandler.GetFileDataByPath( path );
				if( lfd != null )
				{
					sharedfilelist.Add(
						new SharedFile()
					{
						FileID = lfd.Id,
						ShareID = lfd.ShareId
					}
					);
				}
			}
			details = Startup.UserSession.SynchronisationHandler.GetExistingShareInfo(
				sharedfilelist.ToArray()
				);
			if( details == null )
			{
				string statustext = "Error_LoadingShareInfo";
				ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoFailed, 0 );
				ResponseHandler.ResponseSetArgument( "statustext", statustext );
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
				return;
			}
			// prevtype holds the first non-None type seen, and None entries never conflict.
			// Example: types A, None, A pass, while A then B stop at Error_BadShareType. Whichever
			// problem comes first in details decides the status key.
			ShareType prevtype = ShareType.None;
			foreach( ShareDetails ds in details )
			{
				if( ds.ShareType == ShareType.Inherited )
				{
					string statustext;
					// The plural or singular wording follows how many share entries came back, not
					// how many of them are inherited.
					if( details.Length > 1 )
					{
						statustext = "Error_ItemsSharedByParent";
					}
					else
					{
						statustext = "Error_ItemSharedByParent";
					}
					ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoFailed, 0 );
					ResponseHandler.ResponseSetArgument( "statustext", statustext );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
					return;
				}
				if( prevtype == ShareType.None && ds.ShareType != ShareType.None )
					prevtype = ds.ShareType;
				else if( ds.ShareType != ShareType.None && prevtype != ShareType.None && ds.ShareType != prevtype )
				{
					string statustext = "Error_BadShareType";
					ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoFailed, 0 );
					ResponseHandler.ResponseSetArgument( "statustext", statustext );
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
					return;
				}
			}
			ResponseHandler.ResponseStart( ResponseType.eUpdateShareInfoSuccess, 0 );
			// The address list of the first share is attached only when it is not empty, so the
			// app has to cope with the argument being absent.
			if( details.Length > 0 && details[0].Addresses.Length > 0 )
			{
				string[] addressarray = new string[details[0].Addresses.Length];
				int i = 0;
				foreach( string obj in details[0].Addresses )
				{
					addressarray[i++]=obj;
				}
				ResponseHandler.ResponseSetStringArrayArgument("addresslist",addressarray);
			}
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		/// <summary>
		/// Registers the progress handler for the length of QueueFilesForUpload, sends
		/// eQueueForUploadComplete once that call returns, then drops the handler.
		/// </summary>
		public void QueueFilesForUpload()
		{
			if( Startup.UserSession == null ) return;
			string[] filelist = (string[])parameters[ "filelist" ];
			string destination = (string)parameters[ "destination" ];
			int identifier = (int)parameters[ "identifier" ];
			FileProgressHandler fileProgress = new FileProgressHandler( identifier );
			_fileProgressList[ identifier ] = fileProgress;
			Startup.UserSession.QueueFilesForUpload( filelist, destination, fileProgress );
			ResponseHandler.ResponseStart( ResponseType.eQueueForUploadComplete, 0 );
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			_fileProgressList.Remove( identifier );
		}
		
		public void UpdateBandwidth()
		{
			if( Startup.UserSession == null ) return;
			Startup.UserSession.SynchronisationHandler.UpdateBandwidth();
		}
		
		public void ReloadPriority()
		{
			if( Startup.UserSession == null ) return;
			Startup.UserSession.SynchronisationHandler.RePrioritize();
		}
		
		public string GetOpenWebPortalURL()
		{
			if( Startup.UserSession == null ) return "";
			return Startup.UserSession.GetOpenWebPortalURL();
		}
		
		public string GetBackupExclusionsPageURL()
		{
			if( Startup.UserSession == null ) return "";
			return Startup.UserSession.GetBackupExclusionsPageURL();
		}
		
		public void UpdateP2PState()
		{
			if( Startup.UserSession == null ) return;
			Startup.UserSession.SynchronisationHandler.UpdateP2P();
		}
		
		public void P2PChangePeerEnabledState()
		{
			if( Startup.UserSession == null ) return;
			// The parameter key is read as "clientIndent". For excluded, only 1 means true and
			// anything else means false.
			string client = (string)parameters[ "clientIndent" ];
			int excluded = (int)parameters[ "excluded" ];
			bool exc = false;
			if( excluded == 1 ) exc = true;
			Startup.UserSession.SynchronisationHandler.ChangePeerEnabledState( client, exc );
		}
		
		public int AddFileComment()
		{
			// Every parameter is logged before use. The lookup result is passed to the handler as
			// returned, and the bool outcome becomes 1 or 0.
			foreach( DictionaryEntry de in parameters )
			    Logging.LogNormal(string.Format("AddFileComment, parameter {0} = {1}", de.Key, de.Value));
			string filename = (string)parameters[ "filename" ];
			string comment = (string)parameters[ "comment" ];
			GardaliaFileData lfd = Startup.UserSession.MetadataHandler.GetFileDataByPath( filename );
			return Startup.UserSession.SynchronisationHandler.AddFileComment( lfd, comment)?1:0;
		}
		
		public int RemoveFileComment()
		{
			string filename = (string)parameters[ "filename" ];
			// commentId must arrive boxed as an int, or the unboxing cast throws.
			int commentId = (int)parameters[ "commentId" ];
			GardaliaFileData lfd = Startup.UserSession.MetadataHandler.GetFileDataByPath( filename );
			return Startup.UserSession.SynchronisationHandler.RemoveFileComment( lfd, commentId )?1:0;
		}
		
		public object RetrieveFileComments()
		{
			string filename = (string)parameters[ "filename" ];
			GardaliaFileData lfd = Startup.UserSession.MetadataHandler.GetFileDataByPath( filename );
			// Returns whatever object the handler gives back, and ExecuteObjectResponse passes it
			// on unchanged.
			return Startup.UserSession.SynchronisationHandler.RetrieveFileComments( lfd );
		}
	}
}
