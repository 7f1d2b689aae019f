/*
 * Answers requests from a named IPC server: each MessageCode maps to a handler that decodes paths
 * or flags from the payload, consults the session's metadata and synchronisation handlers, and
 * returns a reply message or null. The constructor creates the server from the session's cache
 * name and fills the portal URL templates; Setup or AddPing then registers handlers, and Start and
 * Stop run the server. URL replies need a set Account with subdomain and auto-login, or they give
 * an empty string or Error. Dialog work goes to the thread pool or a dedicated thread, while
 * caching, keep-online and backup-folder requests finish before replying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Gardalia.Communications;
using Gardalia.Common;
using Gardalia.Interfaces;
using Gardalia.IPC;
using Gardalia.Mac;
using Gardalia.Objects;
using System.Threading;
using System.Diagnostics;
using File = System.IO.File;

namespace LanveVan
{
	/// <summary>
	/// The ILogName implementation lets the session logger identify entries passed with this
	/// instance, since LogEvent always hands over this.
	/// </summary>
	public class IPCResponders : ILogName
	{
		#region Local Variables
		/// <summary>
		/// Created once per responder from the session's cache name; Running, Start, Stop and every
		/// handler registration go through this one server.
		/// </summary>
		private IPCServer 			_ipcserver;
		private IUserSession 		_usersession;
		private const string 		LOGNAME = "IPCResponders";
		private UIHandler			_uihandler;
		private Account 			_account;
		private MessageCode 		_ping;
		/// <summary>
		/// Each template has its &lt;DOMAIN&gt; and &lt;PROTOCOL&gt; tokens filled once in the
		/// constructor; at format time {0} is the account subdomain and {1} its auto-login value,
		/// with {2} an item id or a linked account's subdomain where present.
		/// </summary>
		private readonly string 	GARDALIAITEMURL 				= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/item/{2}";
		private readonly string 	GARDALIASETTINGURL 			= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/settings/";
		private readonly string 	GARDALIAHOMEURL 				= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/";
		private readonly string 	DEFAULTURL						= "http://www.<DOMAIN>";
		private readonly string 	GARDALIASHAREURL				= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/sharedaccount/{2}";
		private readonly string 	GARDALIAALLSHARESURL			= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/sharedfiles";
		private readonly string 	GARDALIAHELPURL 				= "<PROTOCOL>://{0}.<DOMAIN>/Backup.php";
		private readonly string 	GARDALIAEXCLUSIONSURL 			= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/exclusions-list/";
		/// <summary>
		/// {2} receives a "/" separator and {3} the help tab id, or both are empty, so the result
		/// ends either at mac-settings-guide or at mac-settings-guide/tab.
		/// </summary>
		private readonly string 	GARDALIAOPTIONHELPURL	 			= "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/mac-settings-guide{2}{3}";
		/// <summary>
		/// Used as is for brand 15; it holds neither replacement tokens nor format items, so the
		/// constructor's Replace calls and the later String.Format leave it unchanged.
		/// </summary>
		private readonly string 	GARDALIAKHOPTIONHELPURL 			= "http://www.partnerhelp.example/cloud";
		private readonly string		GARDALIADSECURITYEXPLANATIONURL = "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/security-explained/";
		
		#endregion

		#region Properties
		public Account Account
		{
			get { return _account; }
			set { _account = value; }
		}

		/// <summary>
		/// Code sent back for MessageCode.Ping; the constructor sets it to Pong, and a caller may
		/// assign another code, which every later ping then returns.
		/// </summary>
		public MessageCode PingResponse
		{
			get { return _ping; }
			set { _ping = value; }
		}

		/// <summary>
		/// Reports only the server's own state; it does not show whether Setup or AddPing has
		/// registered anything.
		/// </summary>
		public bool Running
		{
			get
			{
				return _ipcserver.Running;
			}
		}
		#endregion

		#region Constructor
		/// <summary>
		/// The session must already carry its Config, because the server name, base domain and
		/// brand id are all read here; the UI handler is kept for dialogs opened by later requests.
		/// </summary>
		public IPCResponders(IUserSession session, UIHandler uihandler)
		{
			_usersession = session;
            LogEvent("Starting IPC server on " + _usersession.Config.CacheName);
			_ipcserver = new IPCServer(_usersession.Config.CacheName);
			_uihandler = uihandler;
			PingResponse = MessageCode.Pong;

			// Brand ids up to and including 10000 get https and higher ids get http, so brand 15
			// yields https and brand 10001 yields http. The readonly fields can be reassigned here
			// only because this is the constructor.
			GARDALIAITEMURL 				= GARDALIAITEMURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIASETTINGURL 			= GARDALIASETTINGURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIAHOMEURL 				= GARDALIAHOMEURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIASHAREURL				= GARDALIASHAREURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIAALLSHARESURL			= GARDALIAALLSHARESURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			// Only the domain token is replaced, since this template already names its scheme.
			DEFAULTURL						= DEFAULTURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain);
			GARDALIAHELPURL 				= GARDALIAHELPURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIAEXCLUSIONSURL 			= GARDALIAEXCLUSIONSURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIAOPTIONHELPURL			= GARDALIAOPTIONHELPURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIAKHOPTIONHELPURL		= GARDALIAKHOPTIONHELPURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
			GARDALIADSECURITYEXPLANATIONURL = GARDALIADSECURITYEXPLANATIONURL.Replace("<DOMAIN>", _usersession.Config.BaseDomain).Replace("<PROTOCOL>", ( (_usersession.Config.BrandID <= 10000) ? "https" : "http" ));
		}
		#endregion

		#region Events

		/// <summary>
		/// Invoked with the folder path after OnSyncBackupFolderN has scanned it; being a plain
		/// delegate field, it is checked for null before the call.
		/// </summary>
		public Action<string> OnSyncBackupFolder;

		#endregion

		#region ILogName Members

		public string LogName
		{
			get { return LOGNAME; }
		}

		#endregion

		/// <summary>
		/// Registers only the ping handler, for a caller that needs liveness replies without the
		/// full handler set that Setup adds.
		/// </summary>
		public void AddPing()
		{
			_ipcserver.AddMessageHandler(MessageCode.Ping, OnPing);
		}

		public void Start()
		{
			_ipcserver.Start();
		}

		public void Stop()
		{
			_ipcserver.Stop();
		}

		/// <summary>
		/// Binds each supported MessageCode to its handler on the shared server; every handler
		/// returns either a reply IPCMessage built from session state or null.
		/// </summary>
		public void Setup()
		{
			_ipcserver.AddMessageHandler(MessageCode.GetFullStatus, OnGetFullStatus);
			_ipcserver.AddMessageHandler(MessageCode.ShowStatus, OnShowStatus);
			_ipcserver.AddMessageHandler(MessageCode.ShareFile, OnShareFile);
			_ipcserver.AddMessageHandler(MessageCode.NShareFile, OnShareFileN);
			_ipcserver.AddMessageHandler(MessageCode.SendLog, OnSendLog);
			_ipcserver.AddMessageHandler(MessageCode.NStoreLocal, OnStoreFileLocally);
			_ipcserver.AddMessageHandler(MessageCode.NKeepFileOnline, OnKeepFileOnline);
			_ipcserver.AddMessageHandler(MessageCode.ShowFileOptions, OnShowFileOptions);
			_ipcserver.AddMessageHandler(MessageCode.NShowFileOptions, OnShowFileOptionsN);
			_ipcserver.AddMessageHandler(MessageCode.StopClient, OnIPCStopClient);
			_ipcserver.AddMessageHandler(MessageCode.ReleaseHandles, OnIPCReleaseHandles);
			_ipcserver.AddMessageHandler(MessageCode.GetUpdateAccountURL, OnGetUpdateAccountUrl);
			_ipcserver.AddMessageHandler(MessageCode.GetOnlineFileURLN, OnGetOnlineFileUrlN);
			_ipcserver.AddMessageHandler(MessageCode.ReloadPriority, OnReloadPriority);
			_ipcserver.AddMessageHandler(MessageCode.UpdateDriveLetter, OnUpdateDriveLetter);
			_ipcserver.AddMessageHandler(MessageCode.GetSyncStatus, OnGetSyncStatus);
			_ipcserver.AddMessageHandler(MessageCode.GetClientVersions, OnGetClientVersions);
			_ipcserver.AddMessageHandler(MessageCode.NGetShareAddresses, OnGetShareAddressesN);
			_ipcserver.AddMessageHandler(MessageCode.NGetWebPortalURL, OnGetWebPortalUrlN);
			_ipcserver.AddMessageHandler(MessageCode.NOpenFileLocal, OnOpenFileLocalN);
			_ipcserver.AddMessageHandler(MessageCode.NGetLinkedAccounts, OnGetLinkedAccountsN);
			_ipcserver.AddMessageHandler(MessageCode.NGetSharedFilesURL, OnGetSharedFilesUrlN);
			_ipcserver.AddMessageHandler(MessageCode.Ping, OnPing);
			_ipcserver.AddMessageHandler(MessageCode.UpdateBandwidth, OnUpdateBandwidth);
			_ipcserver.AddMessageHandler(MessageCode.IsIntegrityNeeded, OnIsIntegrityNeeded);
			_ipcserver.AddMessageHandler(MessageCode.IntegrityCheck, OnRunIntegrityCheck);
			_ipcserver.AddMessageHandler(MessageCode.RunUpdate, OnRunUpdate);
			_ipcserver.AddMessageHandler(MessageCode.OpenWebPortal, OnOpenWebPortal);
			_ipcserver.AddMessageHandler(MessageCode.ApplyCacheSettings, OnClearLocalCache);
			_ipcserver.AddMessageHandler(MessageCode.NSendToGardalia, OnSendToGardaliaN);
			_ipcserver.AddMessageHandler(MessageCode.SyncBackupFolderN, OnSyncBackupFolderN);
			_ipcserver.AddMessageHandler(MessageCode.ShowExternalOptionsN, OnShowExternalOptionsN);
			_ipcserver.AddMessageHandler(MessageCode.GetBackedUpFoldersN, OnGetBackedUpFoldersN);
			_ipcserver.AddMessageHandler(MessageCode.ShowBackupFolderDlg, OnShowBackupFolderDlg);
			_ipcserver.AddMessageHandler(MessageCode.RebuildChangeStack, OnRebuildChangeStack);
			_ipcserver.AddMessageHandler(MessageCode.IsFileBackupN, OnIsFileBackup);
			_ipcserver.AddMessageHandler(MessageCode.UploadDirectN, OnUploadFilesDirectN);
			_ipcserver.AddMessageHandler(MessageCode.GetLanClients, OnGetLanClientsN);
			_ipcserver.AddMessageHandler(MessageCode.SetExcludedPeers, OnSetExcludedPeersN);
			_ipcserver.AddMessageHandler(MessageCode.UpdateP2P, OnUpdateP2P);
			// CtxBackupItems and CtxDirectUploadN share the external options handler, which reads
			// message.Code to choose the dialog mode.
			_ipcserver.AddMessageHandler(MessageCode.CtxBackupItems, OnShowExternalOptionsN);
			_ipcserver.AddMessageHandler(MessageCode.CtxDirectUploadN, OnShowExternalOptionsN);
			_ipcserver.AddMessageHandler(MessageCode.BackupFolderN, OnBackupFolderN);
		}

		#region IPC Message Responses
		/// <summary>
		/// Simple response to the code MessageCode.Ping
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		private IPCMessage OnPing(IPCMessage message)
		{
			// Replies with whatever PingResponse currently holds and ignores the request payload.
			return new IPCMessage(PingResponse);
		}

		/// <summary>
		/// Returns an empty string rather than a broken URL while the account is missing or lacks a
		/// subdomain or auto-login value; GetSecurityExplanationURL, GetWebPortalUrl and
		/// GetBackupExclusionsPageURL apply the same guard.
		/// </summary>
		public string GetUpdateAccountUrl()
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return String.Empty;
			return String.Format(GARDALIASETTINGURL, Account.SubDomain, Account.AutoLogin);
		}
		
		public string GetSecurityExplanationURL()
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return String.Empty;
			return String.Format(GARDALIADSECURITYEXPLANATIONURL, Account.SubDomain, Account.AutoLogin);
		}

		/// <summary>
		/// Builds the settings help link for an optional tab id: tab id sync gives a URL ending in
		/// mac-settings-guide/sync, while a null or empty tab id gives one ending in
		/// mac-settings-guide.
		/// </summary>
		public string GetOptionsHelpURL(string helpTabID)
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return String.Empty;
			if (_usersession.Config.BrandID == 15)
				return String.Format(GARDALIAKHOPTIONHELPURL, Account.SubDomain, Account.AutoLogin);
			if (String.IsNullOrEmpty(helpTabID))
				return String.Format(GARDALIAOPTIONHELPURL, Account.SubDomain, Account.AutoLogin, "", "");
			return String.Format(GARDALIAOPTIONHELPURL, Account.SubDomain, Account.AutoLogin, "/", helpTabID);
		}

		/// <summary>
		/// Wraps the settings URL, empty when no usable account is set, in a StringWrapper under
		/// UpdateAccountURL.
		/// </summary>
		private IPCMessage OnGetUpdateAccountUrl(IPCMessage message)
		{
			string url = GetUpdateAccountUrl();
			return new IPCMessage(MessageCode.UpdateAccountURL, false, new StringWrapper(url));
		}

		/// <summary>
		/// Resolves shell paths to one item id for the portal link. Each path loses its first two
		/// characters, such as an X: prefix, and is normalised before lookup; missing, deleted or
		/// not-yet-created items are skipped. With one path the item's own id is used; with
		/// several, its parent folder's id is used, so two files selected in one folder link to
		/// that folder. The last qualifying path wins, and if none qualify the id stays the
		/// metadata root id.
		/// </summary>
		private IPCMessage OnGetOnlineFileUrlN(IPCMessage message)
		{
			// Answers with an empty string under OnlineFileURL when no usable account is set or
			// the payload has no entries.
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin) || message.Data.Length < 1)
				return new IPCMessage(MessageCode.OnlineFileURL, false, new StringWrapper(""));
			
			NativePath paths = new NativePath(message.Data[0]);
			string fileid = _usersession.MetadataHandler.RootId;
			foreach (string path in paths.Paths)
			{
				string normalisedPath = NormalizeFilename(path.Remove(0, 2));
				GardaliaFileData currentData = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
				if (currentData == null || currentData.Deleted) continue;
				if (currentData.ChangeLogContains(ChangeType.Create)) continue;
				
				// A parent that is itself still pending creation ends the loop, keeping whatever
				// id was chosen before it.
				if (paths.Paths.Length > 1)
				{
					GardaliaFileData parentdata = _usersession.MetadataHandler.LoadFileData(currentData.ParentId);
					if (parentdata.ChangeLogContains(ChangeType.Create))
						break;
					fileid = parentdata.Id;
				}
				else fileid = currentData.Id;
			}			
			// The URL goes back as a one-entry NativePath, unlike the StringWrapper used for the
			// settings URL.
			string output = String.Format(GARDALIAITEMURL, Account.SubDomain, Account.AutoLogin, fileid);
			NativePath ud = new NativePath(new string[] { output });
			return new IPCMessage(MessageCode.OnlineFileURL, false, ud);
		}
		
		/// <summary>
		/// Asks the synchronisation handler to recompute its queue order; no reply is built.
		/// </summary>
		public IPCMessage OnReloadPriority(IPCMessage message)
		{
			_usersession.SynchronisationHandler.RePrioritize();
			return null;
		}

		/// <summary>
		/// Acts only while the file system object exists and is running; the shortcut is recreated
		/// right after the drive letter update.
		/// </summary>
		private IPCMessage OnUpdateDriveLetter(IPCMessage message)
		{
			if (_usersession.FileSystem != null && _usersession.FileSystem.Running)
			{
				_usersession.FileSystem.UpdateDriveLetter();
				_usersession.Config.CreateVistaShortcut();
			}
			return null;
		}

		/// <summary>
		/// Checks run in priority order: pending work in both directions, then upload only, then
		/// download only; Offline is reported only when both the main and the backup comms queues
		/// are offline, and anything else counts as InSync.
		/// </summary>
		private IPCMessage OnGetSyncStatus(IPCMessage message)
		{
			if (_usersession.SynchronisationHandler.ItemsToUpSync && _usersession.SynchronisationHandler.ItemsToDownSync)
				return new IPCMessage(MessageCode.ProcessingBoth);

			if (_usersession.SynchronisationHandler.ItemsToUpSync)
				return new IPCMessage(MessageCode.ProcessingUp);

			if (_usersession.SynchronisationHandler.ItemsToDownSync)
				return new IPCMessage(MessageCode.ProcessingDown);

			// A single online queue is enough to reach InSync here.
			if (!_usersession.SynchronisationHandler.CommsQueueOnline && !_usersession.SynchronisationHandler.BackupCommsQueueOnline)
				return new IPCMessage(MessageCode.Offline);

			return new IPCMessage(MessageCode.InSync);
		}

		/// <summary>
		/// Sends the session's current and latest known client versions together in one
		/// ClientVersionInfo.
		/// </summary>
		private IPCMessage OnGetClientVersions(IPCMessage message)
		{
			return new IPCMessage(MessageCode.ClientVersions, false, new ClientVersionInfo(_usersession.ClientVersion, _usersession.LatestVersion));
		}

		/// <summary>
		/// Unlike OnUpdateDriveLetter, this calls the file system without first checking that it
		/// exists or is running.
		/// </summary>
		private IPCMessage OnIPCReleaseHandles(IPCMessage message)
		{
			_usersession.FileSystem.ReleaseUnusedFiles();
			return null;
		}

		/// <summary>
		/// The status monitor is closed before the session is stopped.
		/// </summary>
		private IPCMessage OnIPCStopClient(IPCMessage message)
		{
			LogEvent("IPC stop request received");
			_uihandler.CloseStatusMonitor();
			_usersession.Stop();
			return null;
		}

		/// <summary>
		/// Maps the synchronisation state to three flags and adds the integrity and update flags
		/// plus the upload, download and backup upload queue sizes. Up, down and both-way states
		/// all set insync as well; None and Offline leave all three flags false.
		/// </summary>
		private IPCMessage OnGetFullStatus(IPCMessage message)
		{
			bool isuploading = false;
			bool isdownloading = false;
			bool insync = false;
			bool isintegrity = _usersession.IntegrityRequired;
			bool updateavailable = _usersession.UpdateAvailable;
			int uploadSize = _usersession.SynchronisationHandler.UploadQueueSize;
			int downloadSize = _usersession.SynchronisationHandler.DownloadQueueSize;
			int backupUploadSize = _usersession.SynchronisationHandler.BackupUploadQueueSize;

			switch (_usersession.SynchronisationHandler.SyncStatus)
			{
				case SyncState.Both:
					isuploading = true;
					isdownloading = true;
					insync = true;
					break;
				case SyncState.DownSync:
					isdownloading = true;
					insync = true;
					break;
				case SyncState.InSync:
					insync = true;
					break;
				case SyncState.None:
					break;
				case SyncState.Offline:
					break;
				// OfflinePending marks both directions busy but leaves insync false, which tells
				// it apart from Both.
				case SyncState.OfflinePending:
					isuploading = true;
					isdownloading = true;
					break;
				case SyncState.UpSync:
					isuploading = true;
					insync = true;
					break;
			}

			return new IPCMessage(MessageCode.FullStatus, false, 
				new GardaliaStatus(isuploading, isdownloading, insync, isintegrity, updateavailable, 
					uploadSize, downloadSize, backupUploadSize));
		}

		/// <summary>
		/// Showing status is deferred to the thread pool so the handler returns without waiting on
		/// the UI.
		/// </summary>
		private IPCMessage OnShowStatus(IPCMessage message)
		{
			ThreadPool.QueueUserWorkItem(OnShowStatusImpl);
			return null;
		}

		/// <summary>
		/// Thread-pool callback; the state argument is not used.
		/// </summary>
		internal void OnShowStatusImpl(object state)
		{
			_usersession.ShowStatus();
		}

		private IPCMessage OnShowBackupFolderDlg(IPCMessage message)
		{
			ThreadPool.QueueUserWorkItem(OnShowBackupFolderDlgImpl);
			return null;
		}

		/// <summary>
		/// Passes true to RebuildChangeStack and returns no data.
		/// </summary>
		private IPCMessage OnRebuildChangeStack(IPCMessage message)
		{
			_usersession.RebuildChangeStack(true);
			return null;
		}
		
		/// <summary>
		/// Uses the first path of the first payload entry exactly as sent, without the drive
		/// stripping or normalising done elsewhere, and answers FileIsBackup when a non-deleted
		/// record exists and Error otherwise.
		/// </summary>
		private IPCMessage OnIsFileBackup(IPCMessage message)
		{
			NativePath path = new NativePath(message.Data[0]);
			GardaliaFileData data = _usersession.MetadataHandler.GetFileDataByPath(path.Paths[0]);
			return (data != null && !data.Deleted) ? new IPCMessage(MessageCode.FileIsBackup) : new IPCMessage(MessageCode.Error);
		}

		internal void OnShowBackupFolderDlgImpl(object state)
		{
			_usersession.ShowManageBackups();
		}

		/// <summary>
		/// Handles the FilePath payload, one path per data element; each path is made
		/// session-relative before lookup, and every found record, deleted or not, gets its own
		/// options dialog on the thread pool.
		/// </summary>
		private IPCMessage OnShowFileOptions(IPCMessage message)
		{
			foreach (byte[] data in message.Data)
			{
				FilePath path = new FilePath(data);

				// Strip off .ld that is appended by mac 10.6 and up
				if (path.Path.EndsWith(".ld"))
					path.Path = path.Path.Remove(path.Path.Length - ".ld".Length, ".ld".Length);
				
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(_usersession.MetadataHandler.GetRelativePath(path.Path));
				if (filedata == null) continue;

				ThreadPool.QueueUserWorkItem(ShowFileOptionsImpl, filedata);
			}
			return null;
		}

		/// <summary>
		/// While downloads are offline only the offline error is shown. When the saved preference
		/// is OpenOnline the dialog is skipped and the item page opens directly; otherwise the
		/// dialog receives the preference, true as its third argument, and OnOpenOnlineFile and
		/// OpenFile as its actions.
		/// </summary>
		private void ShowFileOptionsImpl(object state)
		{
			GardaliaFileData filedata = (GardaliaFileData)state;
			if (!_usersession.SynchronisationHandler.DownloadsOnline)
			{
				_uihandler.ShowClientOfflineErrorDialog();
			}
			else if (_usersession.Config.OpenOnlineFilePreference == FileOpenOptions.OpenOnline)
			{
				bool isOffline;
				OnOpenOnlineFile(filedata, FileOpenOptions.OpenOnline, false, out isOffline);
			}
			else
			{
				_uihandler.ShowFileOptionsDialog(filedata, _usersession.Config.OpenOnlineFilePreference, true, OnOpenOnlineFile, OpenFile);
			}
		}

		/// <summary>
		/// Same as ShowFileOptionsImpl except that the dialog is shown even when the preference is
		/// OpenOnline, and false is passed as the third argument.
		/// </summary>
		private void ShowFileOptionsNImpl(object state)
		{
			GardaliaFileData filedata = (GardaliaFileData)state;
			if (!_usersession.SynchronisationHandler.DownloadsOnline)
			{
				_uihandler.ShowClientOfflineErrorDialog();
			}
			else
			{
				_uihandler.ShowFileOptionsDialog(filedata, _usersession.Config.OpenOnlineFilePreference, false, OnOpenOnlineFile, OpenFile);
			}
		}

		/// <summary>
		/// The whole message goes to the worker, which reads source paths from Data[0] and the
		/// destination from Data[1].
		/// </summary>
		private IPCMessage OnUploadFilesDirectN(IPCMessage message)
		{
			ThreadPool.QueueUserWorkItem(OnUploadFilesDirectImpl, message);
			return null;
		}
		
		private IPCMessage OnUpdateP2P(IPCMessage message)
		{
			_usersession.SynchronisationHandler.UpdateP2P();
			return null;
		}
		
		/// <summary>
		/// Each entry has the form ident|flag: flag 1 adds the ident if absent, flag 0 removes it
		/// if present, and other flags or entries without a bar are ignored, so abc|1 followed by
		/// abc|0 leaves abc out. The merged list is written to the metadata store and then handed
		/// to the synchronisation handler; any exception is logged and the reply is still null.
		/// </summary>
		private IPCMessage OnSetExcludedPeersN(IPCMessage message)
		{
			try
			{
				NativePath data = new NativePath(message.Data[0]);	
				List<string> excludedPeers = new List<string>(_usersession.MetadataHandler.GetExcludedPeers());
				foreach (string peer in data.Paths)
				{
					string[] parts = peer.Split('|');
					if (parts.Length < 2)
						continue;
						
					if (parts[1] == "1" && !excludedPeers.Contains(parts[0]))
						excludedPeers.Add(parts[0]);
					else if (parts[1] == "0" && excludedPeers.Contains(parts[0]))
						excludedPeers.Remove(parts[0]);
				}
				_usersession.MetadataHandler.WriteExcludedPeerList(excludedPeers.ToArray());
				_usersession.SynchronisationHandler.SetExcludedPeers(excludedPeers);
			}
			catch (Exception ex)
			{
				LogEvent(ex.ToString());
			}
			return null;
		}
		
		/// <summary>
		/// The reply is one byte array: a four-byte little-endian peer count from BinaryWriter,
		/// then each peer as UTF-16 text label|ident|flag ending in a null character, with flag 1
		/// for peers on the exclusion list. Write(byte[]) adds no length prefix, so entries are
		/// delimited only by their null characters.
		/// </summary>
		private IPCMessage OnGetLanClientsN(IPCMessage message)
		{
			byte[][] data = new byte[1][];
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter sw = new BinaryWriter(ms))
				{
					Gardalia.Objects.PeerInfo[] peerlist = _usersession.SynchronisationHandler.GetPeerList();
					List<string> excludedPeers = new List<string>(_usersession.MetadataHandler.GetExcludedPeers());
					sw.Write(peerlist.Length);
					foreach (Gardalia.Objects.PeerInfo peer in peerlist)
						sw.Write(UnicodeEncoding.Unicode.GetBytes(String.Format("{0}|{1}|{2}\0", peer.Label, peer.ClientIdent, (excludedPeers.Contains(peer.ClientIdent) ? 1 : 0))));
				}
				// ToArray runs after the writer's using block has flushed and closed the stream;
				// MemoryStream.ToArray still returns the contents of a closed stream.
				data[0] = ms.ToArray();
			}
			
			return new IPCMessage(MessageCode.LanClients, false, data);
		}

		/// <summary>
		/// Runs on the thread pool: shows a progress dialog, queues the sources under the first
		/// destination path with deleteOriginals and cacheLocally both false, then closes the
		/// dialog. QueueForUploadCallback catches and logs exceptions from the lookup and queuing.
		/// </summary>
		private void OnUploadFilesDirectImpl(object state)
		{
			IPCMessage message = (IPCMessage)state;

			NativePath files = new NativePath(message.Data[0]);
			NativePath dest = new NativePath(message.Data[1]);

			IFileProgress dlg = _uihandler.ShowUpdatingGardaliaDialog();
			QueueForUploadCallback(files.Paths, dest.Paths[0], false, false, dlg);
			dlg.CloseForm();
		}

		// Launch the settings dialog for external options
		private IPCMessage OnShowExternalOptionsN(IPCMessage message)
		{
			NativePath paths = new NativePath(message.Data[0]);
			OptionType mode = OptionType.None;
			// ShowExternalOptionsN itself leaves the mode at None; only the two context-menu codes
			// that share this handler select DirectUpload or LiveBackup.
			if (message.Code == MessageCode.CtxDirectUploadN)
				mode = OptionType.DirectUpload;
			else if (message.Code == MessageCode.CtxBackupItems)
				mode = OptionType.LiveBackup;

			// The dialog runs on its own background thread in a single-threaded apartment, as
			// Windows UI dialogs need, so the request returns at once and the thread does not keep
			// the process alive.
			ExternalOptionsThreadStart es = new ExternalOptionsThreadStart(_usersession.UIHandler, paths.Paths, _usersession, mode, OnShowExternalOptionsHelp, QueueForUploadCallback);
			Thread t = new Thread(es.Run);
			t.SetApartmentState(ApartmentState.STA);
			t.IsBackground = true;
			t.Start();
			return null;
		}
		
		// Add a folder to the back up list
		private IPCMessage OnBackupFolderN(IPCMessage message)
		{
			// Adds every path from the payload to the backup set through one proxy, and
			// CommitNoThrow saves them together.
			NativePath paths = new NativePath(message.Data[0]);
			IBackupSetProxy bskeeper = _usersession.MetadataHandler.CreateBackupSetProxy();
			foreach (string path in paths.Paths)
			{
				bskeeper.BackupSet.IncludePathForBackup(path);
			}
			bskeeper.CommitNoThrow();
			return null;
		}

		/// <summary>
		/// Only the first path is used, and nothing happens unless it is an existing directory. The
		/// scan runs synchronously under a progress dialog, OnSyncBackupFolder subscribers then
		/// receive the path, and the dialog closes last.
		/// </summary>
		private IPCMessage OnSyncBackupFolderN(IPCMessage message)
		{
			NativePath paths = new NativePath(message.Data[0]);
			string inclpath = paths.Paths[0];
			if (Directory.Exists(inclpath))
			{
				IFileProgress dlg = _uihandler.ShowUpdatingGardaliaDialog();
				GardaliaFileData backupFolderData = _usersession.MetadataHandler.GetBackupRootFromPath(inclpath);
				ScanBackupFolder(backupFolderData, dlg);

				if (OnSyncBackupFolder != null)
					OnSyncBackupFolder(inclpath);

				dlg.CloseForm();
			}
			return null;
		}

		/// <summary>
		/// Returns the SyncScan result for the backup root, or 0 when the root is null or the read
		/// lock reports an interruption. The read lock on the root's data path is held for the
		/// whole scan and released by the using block.
		/// </summary>
		public int ScanBackupFolder(GardaliaFileData backupFolderData, IFileProgress dlg)
		{
			if (backupFolderData != null)
			{
				using (IPathLock childlock = _usersession.Coordinator.LockPathForReading(backupFolderData.FullDataPath))
				{
					if (!childlock.IsInterrupted)
					{
						// Create a small scanning context to compare 10 files per observable event fired.
						ScanContext ctx = new ScanContext(childlock, dlg, _usersession, 10, 100);

						FolderScanBase scanner = _usersession.MetadataHandler.GetFolderScanner(ctx, _usersession, true);
						return scanner.SyncScan(backupFolderData.FullDataPath, backupFolderData);
					}
				}
			}
			return 0;
		}

		private IPCMessage OnSendToGardaliaN(IPCMessage message)
		{
			return null;
		}
		
		/// <summary>
		/// Same path handling as the other N handlers, with .ld stripped again after normalisation,
		/// so a name ending in .ld.ld loses both suffixes; deleted items are skipped and each live
		/// one gets its own dialog on the thread pool.
		/// </summary>
		private IPCMessage OnShowFileOptionsN(IPCMessage message)
		{	
			if (message.Data.Length < 1)
				return null;

			NativePath paths = new NativePath(message.Data[0]);
			foreach (string path in paths.Paths)
			{
				string localPath = NormalizeFilename(path.Remove(0, 2));

				// Strip off .ld that is appended by mac 10.6 and up
				if (localPath.EndsWith(".ld"))
					localPath = localPath.Remove(localPath.Length - ".ld".Length, ".ld".Length);

				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(localPath);
				if (filedata == null || filedata.Deleted)
					continue;

				ThreadPool.QueueUserWorkItem(ShowFileOptionsNImpl, filedata);
			}
			return null;
		}
		
		/// <summary>
		/// When Config disallows sharing, the not-available error dialog is shown before returning
		/// and nothing is queued.
		/// </summary>
		private IPCMessage OnShareFile(IPCMessage message)
		{
			if (!_usersession.Config.AllowSharing) 
			{
				_uihandler.ShowClientIdentErrorDialog("Feature_NotAvailable");
				return null;
			}
			
			ThreadPool.QueueUserWorkItem(OnShareFileImpl, message);
			return null;
		}

		/// <summary>
		/// Reads the FilePath payload, strips two leading characters and normalises each path, and
		/// passes every found record, deleted or not, to the share dialog, which opens even when
		/// the list is empty.
		/// </summary>
		private void OnShareFileImpl(object state)
		{ 
			IPCMessage message = (IPCMessage)state;

			FilePath[] paths = new FilePath[message.Data.Length];
			
			int i;
			for (i = 0; i < paths.Length; i++)
				paths[i] = new FilePath(message.Data[i]);
	
			List<GardaliaFileData> cats = new List<GardaliaFileData>();
			foreach (FilePath path in paths) 
			{
				string localPath = NormalizeFilename(path.Path.Remove(0, 2));
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(localPath);
				if (filedata == null)
					continue;
				
				cats.Add(filedata);
			}
			_usersession.ShowShareDialog(cats);
		}
		
		private IPCMessage OnShareFileN(IPCMessage message)
		{
			if (!_usersession.Config.AllowSharing)
			{
				_uihandler.ShowClientIdentErrorDialog("Feature_NotAvailable");
				return null;
			}
			
			ThreadPool.QueueUserWorkItem(OnShareFileNImpl, message);
			return null;
		}
		
		private void OnShareFileNImpl(object state)
		{ 
			Message message = state as Message;
			if (message == null) return;
			
			NativePath paths = new NativePath(message.Data[0]);
	
			List<GardaliaFileData> cats = new List<GardaliaFileData>();
			foreach (string path in paths.Paths) 
			{
				// Entries shorter than two characters are skipped because Remove(0, 2) would throw
				// an ArgumentOutOfRangeException on them.
				if (path.Length < 2)
					continue;

				string localPath = NormalizeFilename(path.Remove(0, 2));
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(localPath);
				if (filedata == null)
					continue;
				
				cats.Add(filedata);
			}

			// Unlike OnShareFileImpl, the share dialog opens only when at least one record was
			// found.
			if (cats.Count < 1) return;

			_usersession.ShowShareDialog(cats);
		}

		private IPCMessage OnSendLog(IPCMessage message)
		{
			_usersession.ShowSendLogDialog();
			return null;
		}
		/// <summary>
		/// Public entry for callers that already hold a progress dialog; paths here are normalised
		/// without stripping a drive prefix. Folders are walked recursively, files are stored one
		/// by one, and the dialog, which may be null, is closed at the end. An exception stops the
		/// rest of the list and is logged.
		/// </summary>
		public void OnStoreFileLocally(IFileProgress dlg, string[] fileList)
		{
			try
			{
				foreach (string path in fileList)
				{
					string normalisedPath = NormalizeFilename(path);
					GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
					if (filedata == null) continue;

					if (filedata.Type == FileType.Folder)
					{
						StoreLocallyRecursive(filedata, dlg);
					}
					else
					{
						StoreItemLocally(filedata, dlg);
					}
				}

				if (dlg != null)
					dlg.CloseForm();
			}
			catch (Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
			}
		}
		/// <summary>
		/// IPC variant: strips the two-character drive prefix from each path, opens its own
		/// progress dialog and finishes all the work before returning null.
		/// </summary>
		private IPCMessage OnStoreFileLocally(IPCMessage message)
		{
			NativePath paths = new NativePath(message.Data[0]);
			
			IFileProgress dlg = _uihandler.ShowUpdatingGardaliaDialog();
			foreach (string path in paths.Paths)
			{
				string normalisedPath = NormalizeFilename(path.Remove(0,2));
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
				if (filedata == null) continue;
				
				if (filedata.Type == FileType.Folder)
				{
					StoreLocallyRecursive(filedata, dlg);
				}
				else
				{
					StoreItemLocally(filedata, dlg);
				}
			}

			if (dlg != null)
				dlg.CloseForm();
			return null;
		}

		/// <summary>
		/// Counterpart of OnStoreFileLocally that moves items back to online-only; StoreItemOnline
		/// logs its own errors and the recursive walk swallows per-child ones.
		/// </summary>
		public void OnKeepFileOnline(IFileProgress dlg, string[] fileList)
		{
			foreach (string path in fileList)
			{
				string normalisedPath = NormalizeFilename(path);
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
				if (filedata == null) continue;

				if (filedata.Type == FileType.Folder)
				{
					StoreOnlineRecursive(filedata, dlg);
				}
				else
				{
					StoreItemOnline(filedata, dlg);
				}
			}
			if (dlg != null)
				dlg.CloseForm();
		}
		/// <summary>
		/// IPC variant with drive prefix stripping and its own progress dialog, finished before the
		/// handler returns.
		/// </summary>
		private IPCMessage OnKeepFileOnline(IPCMessage message)
		{
			NativePath paths = new NativePath(message.Data[0]);

			IFileProgress dlg = _uihandler.ShowUpdatingGardaliaDialog();
			
			foreach (string path in paths.Paths)
			{
				string normalisedPath = NormalizeFilename(path.Remove(0,2));
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
				if (filedata == null) continue;

				if (filedata.Type == FileType.Folder)
				{
					StoreOnlineRecursive(filedata, dlg);
				}
				else
				{
					StoreItemOnline(filedata, dlg);
				}
			}
			if (dlg != null)
				dlg.CloseForm();
			return null;
		}

		/// <summary>
		/// Builds one SharedFile query per found record from its id, share id and share type, asks
		/// the synchronisation handler for existing share details, and replies with one NativePath
		/// of addresses per returned entry, or Error when it returns null.
		/// </summary>
		private IPCMessage OnGetShareAddressesN(IPCMessage message)
		{
			NativePath paths = new NativePath(message.Data[0]);
	
			List<SharedFile> cats = new List<SharedFile>();

			foreach (string path in paths.Paths)
			{
				string normalisedPath = NormalizeFilename(path.Remove(0,2));
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
				if (filedata == null) continue;

				SharedFile sf = new SharedFile() { FileID = filedata.Id, ShareID = filedata.ShareId, ShareType = filedata.ShareType };
				cats.Add(sf);
			}

			ShareDetails[] data = _usersession.SynchronisationHandler.GetExistingShareInfo(cats.ToArray());
			if (data == null)
				return new IPCMessage(MessageCode.Error);

			NativePath[] uds = new NativePath[data.Length];
			for (int i = 0; i < data.Length; i++)
				uds[i] = new NativePath(data[i].Addresses);

			return new IPCMessage(MessageCode.ShareAddresses, false, uds);
		}
		
		public string GetWebPortalUrl()
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return String.Empty;
			return String.Format(GARDALIAHOMEURL, Account.SubDomain, Account.AutoLogin);
		}
		
		public string GetBackupExclusionsPageURL()
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return String.Empty;
			return String.Format(GARDALIAEXCLUSIONSURL, Account.SubDomain, Account.AutoLogin);
		}
		
		/// <summary>
		/// Queues one dialog per found record; unlike OnShowFileOptionsN, deleted records are not
		/// skipped here.
		/// </summary>
		private IPCMessage OnOpenFileLocalN(IPCMessage message)
		{	
			NativePath paths = new NativePath(message.Data[0]);
				
			foreach (string path in paths.Paths)
			{
				string normalisedPath = NormalizeFilename(path.Remove(0,2));
				GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalisedPath);
				if (filedata == null) continue;
				
				ThreadPool.QueueUserWorkItem(OnOpenFileLocalImpl, filedata);
			}
			return null;
		}

		/// <summary>
		/// Presets OpenLocal in the dialog instead of the saved preference.
		/// </summary>
		private void OnOpenFileLocalImpl(object state)
		{
			GardaliaFileData filedata = (GardaliaFileData)state;
			if (!_usersession.SynchronisationHandler.DownloadsOnline)
			{
				_uihandler.ShowClientOfflineErrorDialog();
			}
			else
			{
				_uihandler.ShowFileOptionsDialog(filedata, FileOpenOptions.OpenLocal, true, OnOpenOnlineFile, OpenFile);
			}
		}
		
		/// <summary>
		/// Without usable account data the reply is a one-entry NativePath holding an empty string.
		/// </summary>
		private IPCMessage OnGetWebPortalUrlN(IPCMessage message)
		{	
			string output = GetWebPortalUrl();

			NativePath ud = new NativePath(new string[] { output });
			return new IPCMessage(MessageCode.WebPortalURL, false, ud);
		}

		/// <summary>
		/// Each linked account becomes UTF-16 text First Last*url followed by a null character,
		/// with an empty url when this client's own account data is incomplete. An empty result is
		/// sent as a single null character, and a null list from the handler yields Error.
		/// </summary>
		private IPCMessage OnGetLinkedAccountsN(IPCMessage message)
		{
			LinkedAccount[] data = _usersession.SynchronisationHandler.GetLinkedAccounts();
			if (data == null)
				return new IPCMessage(MessageCode.Error);
			StringBuilder result = new StringBuilder();
			bool hasAccount = true;
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				hasAccount = false;
			
			foreach (LinkedAccount account in data)
			{
				string url = "";
				if (hasAccount) 
					url = String.Format(GARDALIASHAREURL, Account.SubDomain, Account.AutoLogin, account.SubDomain);

				result.AppendFormat("{0} {1}*{2}\0", account.FirstName, account.LastName, url);
			}
			if (result.Length < 1)
				result.Append("\0");
			
			byte[] uds = UnicodeEncoding.Unicode.GetBytes(result.ToString());
			return new IPCMessage(MessageCode.NLinkedAccounts, false, new byte[][] { uds });
		}

		/// <summary>
		/// Lists backup roots as UTF-16 text, each path followed by a null character; roots without
		/// metadata are included and only deleted ones are skipped, and with none a single null
		/// character is sent.
		/// </summary>
		private IPCMessage OnGetBackedUpFoldersN(IPCMessage message)
		{
			var result = String.Empty;

			foreach (IBackupRoot root in _usersession.MetadataHandler.BackupSet.BackupRoots)
			{
				GardaliaFileData data = root.MetaData;
				if (data == null || !data.Deleted)
				{
					result += root.Path + "\0";
				}
			}
			if (result == String.Empty)
				result = "\0";
			
			byte[] uds = UnicodeEncoding.Unicode.GetBytes(result);
			return new IPCMessage(MessageCode.NBackedUpFolders, false, new byte[][] { uds });
		}
		/// <summary>
		/// Unlike the web portal URL reply, a missing account yields Error rather than an empty
		/// path.
		/// </summary>
		private IPCMessage OnGetSharedFilesUrlN(IPCMessage message)
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return new IPCMessage(MessageCode.Error);
				
			return new IPCMessage(MessageCode.SharedFilesURL, false, new NativePath(new string[] { String.Format(GARDALIAALLSHARESURL, Account.SubDomain, Account.AutoLogin) }));
		}
		
		private IPCMessage OnUpdateBandwidth(IPCMessage message)
		{
			_usersession.SynchronisationHandler.UpdateBandwidth();
			return null;
		}
		
		private IPCMessage OnIsIntegrityNeeded(IPCMessage message)
		{
			if (_usersession.IntegrityRequired)
				return new IPCMessage(MessageCode.IntegrityNeeded);
				
			return new IPCMessage(MessageCode.IntegrityNotNeeded);
		}
		
		/// <summary>
		/// Integrity is restarted first and the session stopped after it; the caller gets no reply
		/// data.
		/// </summary>
		private IPCMessage OnRunIntegrityCheck(IPCMessage message)
		{
			_usersession.RestartIntegrity();
			_usersession.Stop();
			return null;
		}
		
		/// <summary>
		/// Stops through the UserSession overload with two true flags, while the other stop
		/// requests call Stop on the interface.
		/// </summary>
		private IPCMessage OnRunUpdate(IPCMessage message)
		{
			((UserSession)_usersession).Stop(true, true);
			return null;
		}
		
		private IPCMessage OnOpenWebPortal(IPCMessage message)
		{
			_usersession.OpenWebPortal();
			return null;
		}

		/// <summary>
		/// ApplyCacheSettings is routed here; clearing runs on the thread pool behind its own
		/// progress dialog.
		/// </summary>
		private IPCMessage OnClearLocalCache(IPCMessage message)
		{
			ThreadPool.QueueUserWorkItem(DoClearCache);
			return null;
		}
		#endregion

		#region Exposed Methods
		/// <summary>
		/// Runs three steps in this order: crypto stops, unused file handles are released, then
		/// crypto starts again.
		/// </summary>
		public void OnEncryptionChanged()
		{
			// Reapply encryption to the directory
			_usersession.MetadataHandler.StopCrypto();
			_usersession.FileSystem.ReleaseUnusedFiles();
			_usersession.MetadataHandler.StartCrypto();
		}
		
		/// <summary>
		/// Help action for the external options dialog. It requires a complete account even though
		/// only the subdomain goes into the URL, opens the URL through rundll32 with url.dll's
		/// FileProtocolHandler, and ignores any failure to start the process.
		/// </summary>
		public void OnShowExternalOptionsHelp(object sender, EventArgs e)
		{
			if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
				return;

			string url = String.Format(GARDALIAHELPURL, Account.SubDomain);
			try
			{
				Process proc = new Process();
				proc.StartInfo.FileName = "rundll32.exe";
				proc.StartInfo.Arguments = "url.dll,FileProtocolHandler " + url;
				proc.StartInfo.UseShellExecute = true;
				proc.Start();
			}
			catch { }
		}

		/// <summary>
		/// Upload callback passed to dialogs. The comms queue is paused for the whole pass and
		/// resumed in finally, even after an error. A destination such as X:\Docs loses its
		/// two-character drive prefix to become \Docs before the parent id is looked up.
		/// </summary>
		private void QueueForUploadCallback(IEnumerable<string> paths, string location, bool deleteOriginals, bool cacheLocally, Gardalia.Interfaces.IFileProgress sender)
		{
			_usersession.SynchronisationHandler.PauseCommsQueue(true);
			try
			{
				if (location.IndexOf(":") == 1) location = location.Remove(0, 2);
				string parentid = _usersession.MetadataHandler.GetFileIdFromPath(location);
				QueueFilesForUpload(paths, location, parentid, deleteOriginals, cacheLocally, sender);
			}
			catch (Exception ex)
			{
				LogEvent(ex.ToString());
			}
			finally
			{
				_usersession.SynchronisationHandler.PauseCommsQueue(false);
			}
		}
		/// <summary>
		/// Walks source paths and creates metadata and change-log entries so each one is uploaded
		/// under location with parentid as its parent. Names starting with a dot are skipped. A new
		/// name gets a fresh item; a folder meeting an existing folder merges into it by recursing
		/// with the existing id; any other clash, file onto file or file onto folder, is renamed.
		/// An exception is logged and ends the loop at its own level, since each recursive call has
		/// its own catch.
		/// </summary>
		public void QueueFilesForUpload(IEnumerable<string> paths, string location, string parentid, bool deleteOriginals, bool cacheLocally, IFileProgress sender)
		{
			try
            {
                foreach (string path in paths)
                {
                    if (Path.GetFileName(path).StartsWith(".")) 
                    {
						continue;
					}
					
					if (sender != null)
						sender.SetFilename(path);

                    // Type comes from the source disk: an existing directory is a folder, and
                    // anything else, even a missing path, is treated as a file.
                    bool isDirectory = Directory.Exists(path);
                    FileType type = (isDirectory ? FileType.Folder : FileType.File);
                    string rpath = Path.Combine(location, Path.GetFileName(path));
                    
					GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(_usersession.MetadataHandler.GetRelativePath(rpath));
                    // A deleted record counts as free, so its name is reused for a new item.
                    if (filedata == null || filedata.Deleted)
                    {
                        // If it doesn't exist or has been deleted:
                        // Create the metadata
                        string itemid = Guid.NewGuid().ToString("N");
                        // Ids are new GUIDs in N format, 32 hex digits without hyphens.
                        _usersession.MetadataHandler.CreateDataItem(itemid, rpath, type);

                        // Prepare the filedata
                        long filesize = 0;
                        if (type == FileType.File)
                        {
                            FileInfo finfo = new FileInfo(path);
                            if (finfo.Exists)
                                filesize = finfo.Length;
                        }
                        // Files start with Online true and KeepOnline unless cacheLocally asks for
                        // Download; folders get Online false, DownloadPreference.None, size 0 and
                        // DateTime.MinValue as their date.
                        filedata = new GardaliaFileData(rpath, itemid)
							{
                                ParentId = parentid,
                                Online = (type == FileType.File),
                                Downloading = false,
                                DownloadPref = ((type == FileType.Folder) ? DownloadPreference.None : (!cacheLocally ? DownloadPreference.KeepOnline : DownloadPreference.Download)),
                                Hidden = false,
                                ReadOnly = false,
                                ShareId = 0,
                                ModifiedDate = (type == FileType.File ? File.GetLastWriteTime(path) : DateTime.MinValue),
                                ShareType = ShareType.None,
                                Type = type,
                                Size = filesize        
                            };
                            
                        // Create it, stopping the offline mode to track it
                        GardaliaFileData new_filedata = _usersession.MetadataHandler.CreateNewFileMetadata(filedata);
                        // The user-visible path gets .ld appended for files but not for folders
                        // before the file system tools are notified; the last argument is the
                        // negation of the created record's Backup flag.
                        _usersession.FilesystemTools.NotifyFileAdded(_usersession.MetadataHandler.GetUserPath(rpath) + (new_filedata.Type != FileType.Folder ? ".ld" : ""), new_filedata.Type == FileType.Folder, !new_filedata.Backup);
                        // Create is logged first; files then get an Upload entry holding the
                        // source path and deleteOriginals as text such as True, while folders
                        // recurse into their children with the new id as parent.
                        _usersession.MetadataHandler.LogChange(new_filedata, ChangeType.Create);
                        if (type == FileType.File)
                        {
                            _usersession.MetadataHandler.LogChange(new_filedata, ChangeType.Upload, path, deleteOriginals.ToString());
                        }
                        else
                        {
                            string[] children = Directory.GetFileSystemEntries(path);
                            QueueFilesForUpload(children, Path.Combine(location, Path.GetFileName(path)), itemid, deleteOriginals, cacheLocally, sender);
                        }
                    }
                    else if (filedata.Type == type && type == FileType.Folder)
                    {
                        // There is already a folder with this name, add any children
                        string[] children = Directory.GetFileSystemEntries(path);
                        // Children merge into the existing folder, keeping its id as their parent.
                        QueueFilesForUpload(children, Path.Combine(location, Path.GetFileName(path)), filedata.Id, deleteOriginals, cacheLocally, sender);
                    }
                    else
                    {
                        // There is already a different item with this name, we must rename it to allow the file
                        int n = 1;
                        // Candidates start at (2) because n is pre-incremented from 1: with
                        // report.doc taken, report (2).doc is tried, then report (3).doc, until no
                        // record exists; a name without extension becomes notes (2). Unlike the
                        // first check, a deleted record still blocks a candidate here.
                        string item = "";
                        while (filedata != null)
                        {
                            item = Path.Combine(location, String.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(rpath), ++n, (!Path.HasExtension(rpath) ? "" : Path.GetExtension(rpath))));
                            filedata = _usersession.MetadataHandler.GetFileDataByPath(_usersession.MetadataHandler.GetRelativePath(item));
                        }
                        rpath = item;

                        // Now its a new item, proceed
                        string itemid = Guid.NewGuid().ToString("N");
                        _usersession.MetadataHandler.CreateDataItem(itemid, rpath, type);

                        // Prepare the filedata
                        long filesize = 0;
                        if (type == FileType.File)
                        {
                            FileInfo finfo = new FileInfo(path);
                            if (finfo.Exists)
                                filesize = finfo.Length;
                        }
                        filedata = new GardaliaFileData(rpath, itemid)
                            {
                                ParentId = parentid,
                                Online = (type == FileType.File),
                                Downloading = false,
                                DownloadPref = ((type == FileType.Folder) ? DownloadPreference.None : (!cacheLocally ? DownloadPreference.KeepOnline : DownloadPreference.Download)),
                                Hidden = false,
                                ReadOnly = false,
                                ShareId = 0,
                                ModifiedDate = (type == FileType.File ? File.GetLastWriteTime(path) : DateTime.MinValue),
                                ShareType = ShareType.None,
                                Type = type,
                                Size = filesize        
                            };

                        // Create it, stopping the offline mode to track it
                        GardaliaFileData new_filedata = _usersession.MetadataHandler.CreateNewFileMetadata(filedata);
                        _usersession.FilesystemTools.NotifyFileAdded(_usersession.MetadataHandler.GetUserPath(rpath) + (new_filedata.Type != FileType.Folder ? ".ld" : ""), new_filedata.Type == FileType.Folder, !new_filedata.Backup);
                        _usersession.MetadataHandler.LogChange(new_filedata, ChangeType.Create);
                        if (type == FileType.File)
                        {
                            _usersession.MetadataHandler.LogChange(new_filedata, ChangeType.Upload, path, deleteOriginals.ToString());
                        }
                        else
                        {
                            string[] children = Directory.GetFileSystemEntries(path);
                            // A renamed folder's children are queued under the renamed path, with
                            // the new id as their parent.
                            QueueFilesForUpload(children, rpath, itemid, deleteOriginals, cacheLocally, sender);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
            }
		}

		
		/// <summary>
		/// Returns without changes when the record has a path and access to that folder is denied;
		/// a record with a null path skips the check. Progress shows the drive letter plus path, or
		/// the file name when there is no path, and each child's error is swallowed so its siblings
		/// are still processed.
		/// </summary>
		private void StoreOnlineRecursive(GardaliaFileData fileData, IFileProgress dlg)
		{
			if (fileData.Path != null && !_usersession.MetadataHandler.HasAcessToFolder(fileData.Path)) return;
			if (dlg != null)
				dlg.SetFilename(fileData.Path != null ? _usersession.FileSystem.DriveLetter + fileData.Path : fileData.FileName);
			GardaliaFileData[] children = _usersession.MetadataHandler.GetChildItems(fileData);
			foreach (GardaliaFileData child in children)
			{
				try
				{
					if (child.Type == FileType.Folder)
					{
						StoreOnlineRecursive(child, dlg);
					}
					else
					{
						StoreItemOnline(child, dlg);
					}
				}
				catch { }
			}
		}
		
		/// <summary>
		/// Turns a cached file back into online-only. Items the coordinator reports as in use are
		/// skipped with a log entry. Any running download is aborted and temporary files cleared;
		/// the local copy and its data id, hash and checksum are cleared only when no Contents or
		/// Upload change is pending, so unsent local edits are kept. The record is saved and shown
		/// as online if it was local, or as changed if already online.
		/// </summary>
		private void StoreItemOnline(GardaliaFileData fileData, IFileProgress dlg)
		{
			try
			{
				if (dlg != null)
				{
					dlg.SetFilename(fileData.Path != null ? (_usersession.FileSystem.DriveLetter + fileData.Path) : fileData.FileName);
				}

				if (_usersession.Coordinator.IsIdInUse(fileData.Id))
				{
					LogEvent("Skipping StoreItemOnline for " + fileData.Id);
					return;
				}

				bool wasonline = fileData.Online;
				fileData.Online = true;
				fileData.Downloading = false;
				fileData.DownloadPref = DownloadPreference.KeepOnline;
				_usersession.SynchronisationHandler.AbortDownload(fileData.Id, false, false);
				_usersession.DownloadHandler.ClearTemporaryFiles(fileData.Id);
				if (!fileData.ChangeLogContains(ChangeType.Contents) && !fileData.ChangeLogContains(ChangeType.Upload))
				{
					_usersession.MetadataHandler.ClearFile(fileData);
					fileData.DataId = 0;
					fileData.Hash = null;
					fileData.FullChecksum = 0;
				}
				_usersession.MetadataHandler.SaveFileDataReal(fileData);
				if (!wasonline)
					_usersession.MetadataHandler.ShowFileAsOnline(fileData);
				else
					_usersession.MetadataHandler.ShowFileAsChanged(fileData);
			}
			catch (Exception ex)
			{
				LogEvent(ex.ToString());
			}
		}
		
		/// <summary>
		/// Mirror of StoreOnlineRecursive with the same access check and per-child error
		/// swallowing, storing each file locally instead.
		/// </summary>
		private void StoreLocallyRecursive(GardaliaFileData fileData, IFileProgress dlg)
		{
			if (fileData.Path != null && !_usersession.MetadataHandler.HasAcessToFolder(fileData.Path)) return;
			
			if (dlg != null)
				dlg.SetFilename(fileData.Path != null ? _usersession.FileSystem.DriveLetter + fileData.Path : fileData.FileName);
			GardaliaFileData[] children = _usersession.MetadataHandler.GetChildItems(fileData);
			foreach (GardaliaFileData child in children)
			{
				try
				{
					if (child.Type == FileType.Folder)
					{
						StoreLocallyRecursive(child, dlg);
					}
					else
					{
						StoreItemLocally(child, dlg);
					}
				}
				catch { }
			}
		}
		
		/// <summary>
		/// A record with a pending Contents change is switched to local right away and shown as
		/// live; any other record is marked as downloading with a Download preference, saved,
		/// queued for download and shown as changed.
		/// </summary>
		private void StoreItemLocally(GardaliaFileData fileData, IFileProgress dlg)
		{
			if (dlg != null)
				dlg.SetFilename(fileData.Path != null ? (_usersession.FileSystem.DriveLetter + fileData.Path) : fileData.FileName);
				
			if (fileData.ChangeLogContains(ChangeType.Contents))
			{
				fileData.Online = false;
				fileData.Downloading = false;
				fileData.DownloadPref = DownloadPreference.Download;
				_usersession.MetadataHandler.SaveFileDataReal(fileData);
				_usersession.MetadataHandler.ShowFileAsLive(fileData);
			}
			else
			{
				fileData.Downloading = true;
				fileData.DownloadPref = DownloadPreference.Download;
				_usersession.MetadataHandler.SaveFileDataReal(fileData);
				_usersession.SynchronisationHandler.QueueForDownload(fileData);
				_usersession.MetadataHandler.ShowFileAsChanged(fileData);
			}
		}

		/// <summary>
		/// Passes the transfer object's hash code as the handle value together with the Uploaded
		/// label; a null or non-transfer state does nothing.
		/// </summary>
		private void FocusUploadWindow(object state)
		{
			IDataTransferObject obj = state as IDataTransferObject;
			if (obj == null) return;
			
			_uihandler.FocusWindows(new IntPtr(obj.GetHashCode()), "Uploaded");
		}

		[Obsolete]
		static private bool EnumUploadWindows(IntPtr hWnd, IntPtr lParam)
		{
			return true;
		}


		/// <summary>
		/// Same as FocusUploadWindow but with the Downloaded label.
		/// </summary>
		private void FocusDownloadWindow(object state)
		{
			IDataTransferObject obj = state as IDataTransferObject;
			if (obj == null) return;

			_uihandler.FocusWindows(new IntPtr(obj.GetHashCode()), "Downloaded");
		}

		[Obsolete]		
		static private bool EnumDownloadWindows(IntPtr hWnd, IntPtr lParam)
		{
			return true;
		}
		/// <summary>
		/// Reloads the record by id so the path and deleted flag are current, then issues an
		/// eOpenFile response with that path as filename, calling Start, SetArgument, Execute and
		/// ExecuteCompleted in that order. Errors are logged with the path from the caller's
		/// record.
		/// </summary>
		public void OpenFile(GardaliaFileData filedata)
		{
			try
			{
				GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(filedata.Id);
				if (data == null || data.Deleted) return;

				// Open the file locally
				ResponseHandler.ResponseStart(ResponseType.eOpenFile, 0);
				ResponseHandler.ResponseSetArgument("filename", data.Path);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			catch (Exception ex)
			{
				Gardalia.Mac.Logging.LogError("IPCResonder:OpenFile: exception opening \"{0}\":\n{1}", filedata.Path, ex.ToString());
			}
		}
		
		/// <summary>
		/// Action behind the file options dialog. With alwaysuseselection true the chosen option
		/// becomes the saved preference. isOffline is set only when the needed transfer direction
		/// is offline, and a transfer object is returned only when QueueForDownloadNext or
		/// QueueForUploadNext returns true.
		/// </summary>
		public IDataTransferObject OnOpenOnlineFile(GardaliaFileData filedata, FileOpenOptions options, bool alwaysuseselection, out bool isOffline)
		{
			isOffline = false;
			switch (options)
			{
				case FileOpenOptions.OpenOnline:
					if (alwaysuseselection) _usersession.Config.OpenOnlineFilePreference = options;
					// Without account data the default site is opened instead of the item page;
					// errors while opening either URL are ignored and null is returned.
					if (Account == null || String.IsNullOrEmpty(Account.SubDomain) || String.IsNullOrEmpty(Account.AutoLogin))
					{
						// Cannot open the file without account credentials, just open the login page
						try
						{
							// Make the login popup appear so they can log in
							ResponseHandler.ResponseStart(ResponseType.eOpenURL, 0);
							ResponseHandler.ResponseSetArgument("url", DEFAULTURL);
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
						}
						catch { }
						return null;
					}
					string url = String.Format(GARDALIAITEMURL, Account.SubDomain, Account.AutoLogin, filedata.Id);

					// Try and open the url
					try
					{
						ResponseHandler.ResponseStart(ResponseType.eOpenURL, 0);
						ResponseHandler.ResponseSetArgument("url", url);
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();
					}
					catch {}
					return null;

				case FileOpenOptions.OpenLocal:
					if (alwaysuseselection)
						_usersession.Config.OpenOnlineFilePreference = options;
					
					// The record is reloaded by id, and a missing or deleted item ends the request
					// with null and isOffline still false.
					GardaliaFileData ffiledata = _usersession.MetadataHandler.LoadFileData(filedata.Id);
					if (ffiledata == null || ffiledata.Deleted) return null;
					if (!_usersession.SynchronisationHandler.DownloadsOnline)
					{
						isOffline = true;
						return null;
					}
					
					// Online false means a local copy exists, so it is opened without any
					// transfer.
					if (!ffiledata.Online)
					{
						// File already stored locally, just open it 
						OpenFile(ffiledata);
						return null;
					}

					// This path saves with SaveFileData rather than SaveFileDataReal, as
					// StoreItemLocally uses, and returns without opening the file.
					if (ffiledata.ChangeLogContains(ChangeType.Contents))
					{
						// File currently on disk but has been updated online, swap it around
						ffiledata.Online = false;
						ffiledata.Downloading = false;
						ffiledata.DownloadPref = DownloadPreference.Download;
						_usersession.MetadataHandler.SaveFileData(ffiledata);
						_usersession.MetadataHandler.ShowFileAsLive(ffiledata);
						return null;
					}

					// Otherwise the record is marked for download, its download state set, and it
					// is queued to go next; when queuing returns false, the out object is handed
					// to FocusDownloadWindow on the thread pool and null is returned.
					ffiledata.DownloadPref = DownloadPreference.Download;
					_usersession.MetadataHandler.SaveFileData(ffiledata);
					_usersession.MetadataHandler.SetDownloadState(filedata.Id, true, filedata.Online, 0);
					IDataTransferObject downloadTransferObj;
					if (_usersession.SynchronisationHandler.QueueForDownloadNext(ffiledata, out downloadTransferObj))
						return downloadTransferObj;

					ThreadPool.QueueUserWorkItem(FocusDownloadWindow, downloadTransferObj);
					return null;

				// Uploads only while uploads are online and a Contents change is pending; a true
				// result returns the transfer object, and false passes it to FocusUploadWindow.
				case FileOpenOptions.UploadNow:
					GardaliaFileData ddata = _usersession.MetadataHandler.LoadFileData(filedata.Id);
					if (ddata == null || ddata.Deleted) return null;
					if (!_usersession.SynchronisationHandler.UploadsOnline)
					{
						isOffline = true;
						return null;
					}
					
					if (!ddata.ChangeLogContains(ChangeType.Contents)) return null;
					IDataTransferObject uploadTransferObj;
					if (_usersession.SynchronisationHandler.QueueForUploadNext(ddata, out uploadTransferObj))
						return uploadTransferObj;
					
					ThreadPool.QueueUserWorkItem(FocusUploadWindow, uploadTransferObj);
					return null;
			}
			return null;
		}

		/// <summary>
		/// Clears local copies across every record id under a progress dialog. A record is kept
		/// when it has a download preference, a pending Contents change, is already online, belongs
		/// to a backup, or ShouldDownloadFile says to keep it given its size. The rest are marked
		/// online, their downloads aborted, temporary files and local data cleared, and their
		/// display refreshed. Errors are logged per record so one failure does not stop the others.
		/// </summary>
		private void DoClearCache(object state)
		{
			IFileProgress dlg = _uihandler.ShowUpdatingGardaliaDialog();

			List<string> ids = _usersession.MetadataHandler.GetIDList();
			foreach(string id in ids)
			{
				try
				{
					GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(id);
					if (fd == null) continue;
					
					dlg.SetFilename(fd.Path != null ? _usersession.FileSystem.DriveLetter + fd.Path : fd.FileName);

					if (fd.DownloadPref != DownloadPreference.None || fd.ChangeLogContains(ChangeType.Contents) || fd.Online || fd.Backup)
						continue; // This file should not be cleared

					long filesize = _usersession.MetadataHandler.GetFileSize(fd);
					if (_usersession.SynchronisationHandler.ShouldDownloadFile(fd, filesize))
						continue; // There are more items, this one should be kept
					
					bool wasonline = fd.Online;
					fd.Online = true;
					fd.Downloading = false;
					_usersession.MetadataHandler.SaveFileData(fd);
					// AbortDownload gets true as its second argument here, where StoreItemOnline
					// passes false.
					_usersession.SynchronisationHandler.AbortDownload(fd.Id, true, false);
					_usersession.DownloadHandler.ClearTemporaryFiles(fd.Id);
					_usersession.MetadataHandler.ClearFile(fd);
					if (!wasonline)
						_usersession.MetadataHandler.ShowFileAsOnline(fd);
					else
						_usersession.MetadataHandler.ShowFileAsChanged(fd);
				}
				catch (Exception ex)
				{
					LogEvent("Exception while clearing cache\r\n" + ex);
				}
			}
			dlg.CloseForm();
		}
		#endregion

		#region Helper Methods
		private void LogEvent(string message)
		{
			_usersession.LogEvent(this, message);
		}

		/// <summary>
		/// Removes leading backslashes until at most one remains and drops one trailing .ld, so
		/// \\\Docs\a.txt.ld becomes \Docs\a.txt while \Docs\a.txt is returned unchanged.
		/// </summary>
		private static string NormalizeFilename(string filename)
		{
			while (filename.StartsWith(@"\\")) filename = filename.Remove(0, 1);
			if (filename.EndsWith(".ld"))
                filename = filename.Substring(0, filename.Length - ".ld".Length);
			return filename;
		}
		#endregion

		/// <summary>
		/// Carries what the external options dialog needs onto its own thread; the paths are copied
		/// into a new list so removals here leave the caller's sequence untouched.
		/// </summary>
		private class ExternalOptionsThreadStart
		{
			private readonly OptionType 	_option;
			private readonly List<string> 	_paths;
			private readonly IUserSession 	_usersession;
			private EventHandler 			_showhelp;
			private QueueForUpload 			_uploadcallback;
			private UIHandler				_uihandler;

			public ExternalOptionsThreadStart(UIHandler uihandler, IEnumerable<string> paths, IUserSession session, OptionType option, EventHandler ShowHelp, QueueForUpload UploadCallback)
			{
				_paths = new List<string>(paths);

				_usersession = session;
				_option = option;
				_showhelp = ShowHelp;
				_uploadcallback = UploadCallback;
				_uihandler = uihandler;
			}

			/// <summary>
			/// Drops entries named .LD in any case, counts folders and files, and stops at the
			/// first path that already has metadata. An empty list opens the already-backed-up
			/// dialog with true; a DirectUpload request or a selection with no known path opens the
			/// options dialog with the drive root as destination; otherwise the already-backed-up
			/// dialog opens with false. Exceptions are logged through the session.
			/// </summary>
			public void Run()
			{
				try
				{
					int nfiles = 0, nfolders = 0;
					bool alreadybackedup = false;
					// Iterates a snapshot array because _paths is modified inside the loop.
					string[] paths = _paths.ToArray();

					foreach (string path in paths)
					{
						if (Path.GetFileName(path).Equals(".LD", StringComparison.OrdinalIgnoreCase))
						{
							_paths.Remove(path);
						}
						else
						{
							if (Directory.Exists(path))
								nfolders++;
							else
								nfiles++;

							// After the break, later entries are neither counted nor checked for
							// .LD, so nfiles and nfolders cover only paths up to and including the
							// first known one.
							GardaliaFileData data = _usersession.MetadataHandler.GetFileDataByPath(path);
							if (data != null)
							{
								alreadybackedup = true;
								break;
							}
						}
					}

					if (_paths.Count == 0)
					{
						_uihandler.ShowFolderAlreadyBackedUpDialog(DialogOnShowManageBackups, true);	// Yep, we do need show manage backups
					}
					else if (!alreadybackedup || _option == OptionType.DirectUpload)
					{
						_uihandler.ShowExternalFileOptionsDialog(nfiles, nfolders, _paths.ToArray(),
							_usersession.Config.DriveLetter + Gardalia.Common.PathUtils.ROOTCHAR,
							_usersession.MetadataHandler.CreateBackupSetProxy(), _uploadcallback, _showhelp, checkPathIsValid, _option);
					}
					else
					{
						_uihandler.ShowFolderAlreadyBackedUpDialog(DialogOnShowManageBackups, false);
						
					}
				}
				catch (Exception ex)
				{
					_usersession.LogEvent(_usersession, ex.ToString());
				}
			}
			
			/// <summary>
			/// Strips the first two characters unless the path starts with the directory separator,
			/// so X:\Docs becomes \Docs, and accepts the path only when the metadata does not mark
			/// it read-only.
			/// </summary>
			private bool checkPathIsValid(string path)
			{
				// Remove the drive letter from the path whilst keeping the root char in
				if (!path.StartsWith(Path.DirectorySeparatorChar.ToString())) path = path.Remove(0, 2);
				return !_usersession.MetadataHandler.IsPathReadonly(path);
			}
			
			/// <summary>
			/// The manage-backups view opens on the thread pool so the dialog's callback returns at
			/// once.
			/// </summary>
			private void DialogOnShowManageBackups(object sender, EventArgs e)
			{
				ThreadPool.QueueUserWorkItem(o => _usersession.ShowManageBackups());
			}
		}
	}
}
