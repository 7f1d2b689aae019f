using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System.Reflection;

using Gardalia.Exceptions;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.Communications;
using Gardalia.Interfaces;
using LanveVan.Tools;
using LanveVan.BackupFilter;
using Gardalia.Objects.Threading;
using System.Drawing.Imaging;
using File = System.IO.File;
using Version = System.Version;


namespace LanveVan.Shared
{
	public abstract class UserSession : IRunnable, ILogName, IUserSession
	{
		public event Action<MachineIdleState> OnMachineIdleStateChanged;
		
		public event GetComputerDetailsDelegate OnGetComputerDetails;
		public event Action<bool> OnExit;
		public event Action<bool> OnStop;
		public event Action<bool> OnRestartIntegrity;
		public event Action<bool> OnRestartWelcome;
		public event Action<bool> OnRestartUpdate;
		public event StringGetter OnGetCPUInformation;
		public event StringGetter OnGetBrowserInformation;
		public event StringGetter OnGetExecutablePath;
		
		public event StringGetter OnGetBrandingPath;
		
		public event GetIdleTimeEvent OnGetIdleTime;
		
		public event GetBrandImageDelegate OnGetDefaultBrandImage;
		public event StringGetter OnGetMacOSXVersion;
		public event LongGetter OnGetFreeDiskSpace;
		
		public abstract IEnumerationContext CreateEnumerationContext(string path, string mask);
		
		public string ScanCurrentFolderPath { get; set; }
		
		public bool HasConflicts
		{
			get { return _uihandler.HasConflicts; }
		}
		
		public bool IntegrityRequired
		{
			get { return _integrityrequired; }
		}
		
		public bool UpdateAvailable
		{
			get { return _updateAvailable; }
		}
		
		public long ClientVersion
		{
			get { return _clientVersion; }
		}
		
		public long LatestVersion
		{
			get { return _latestVersion; }
		}
		
		public UIHandler UIHandler
		{
			get { return _uihandler; }
		}
		
		public bool StartSession
		{
			get { return _startsession; }
			set { _startsession = value; }
		}
		
		public IFilesystemTools FilesystemTools
		{
			get { return _filesystemtools; }
		}
		
		public IConfiguration Config
		{
			get { return _config; }
		}
		
		public ILocalisationManager ResourceManager
		{
			get { return _resourceManager; }
		}
		
		public ISynchronisationHandler SynchronisationHandler
		{
			get { return _syncHandler; }
		}
		
		public IMetaDataHandler MetadataHandler
		{
			get { return _metahandler; }
		}
		
		public IDownloadHandler DownloadHandler
		{
			get { return _downloadHandler; }
		}
		
		public FilesystemBase FileSystem
		{
			get { return _filesystem; }
		}
		
		public ICoordinator Coordinator
		{
			get { return _coordinator; }
		}
		
		public bool RunIntegrity
		{
			set { _runintegrity = value; }
		}
		
		public Account Account
		{
			get { return _account; }
		}
		
		public Dictionary<string,int> PriorityExts
		{
			get { return _priorityexts; }
		}
		
		public ThumbnailExtractor2 Thumbnail
		{
			get { return _thumbnailExtractor; }
		}
		
		public ITaskTrayIcon TrayIcon
		{
			get { return _taskTrayIcon; }
		}

		public bool IsPresyncing
		{
			get { return _presyncing; }
		}

		public MachineIdleState IdleState
		{
			get { return _idlestate; }
			set { _idlestate = value; }
		}
		
		
		private readonly string GARDALIASERVERCONFIGURL = "<PROTOCOL>://files.<DOMAIN>/static/client/Config-Mac.xml";
		private readonly string GARDALIASETTINGURL = "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/settings/";
		private readonly string GARDALIAHOMEURL = "<PROTOCOL>://{0}.<DOMAIN>/alogin/{1}/";
		

		private bool _running = false;
		private bool _startsession = true;
		private const int IDLE_INTERVAL_TICKS = 900000; // 15 Mins in milliseconds
		private readonly Dictionary<string,int> _priorityexts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		
		private const string LOGNAME = "UserSession";
		
		private readonly object _sharelock = new object();
		
		private IConfiguration _config;
		private IMetaDataHandler _metahandler;
		private ISynchronisationHandler _syncHandler;
		private FilesystemBase _filesystem;
		private UIHandler _uihandler;
		private ILogger _logger;
		private BackupFolderWatcher _backupFolderWatcher;
		private BackupScanController _backupScanController;
		private Coordinator _coordinator;
		private System.Timers.Timer _idletimer;
		private object _statusLock;
		private IFactory _factory;
		private object _conflictLock;
		private object _sendloglock;
		private readonly Random _rnd;
		protected IFilesystemTools _filesystemtools;
		protected IPCResponders _ipc;
		private bool _runintegrity;
		protected Account _account;
		private string _sharingsubdomain;
		private IDownloadHandler _downloadHandler;
		private volatile bool _authenticationfailed;
		private int _idleTime;
		private bool _presyncing;
		private ILocalisationManager _resourceManager;
		internal string ScanRootFolderPath = "";
		internal DateTime ScanRootPathStartTime = DateTime.MinValue;
		
		public UserSession(IFactory factory) : this(string.Empty, factory) {}
		
		public UserSession(string username, IFactory factory) : this(username, factory, -1) {}

		public UserSession(string username, IFactory factory, long version)
		{
			Logging.LogVerbose("UserSession creating...\n{0}", Environment.StackTrace);
			_factory = factory;
			_resourceManager = _factory.GetLocalisationManager();
			ScanCurrentFolderPath = "";

			_config = (username == string.Empty) ? factory.GetConfiguration() : factory.GetConfiguration(username);
			GARDALIASETTINGURL = GARDALIASETTINGURL.Replace("<DOMAIN>", _config.BaseDomain).Replace("<PROTOCOL>", RetrieveProtocolForBrandId);
			GARDALIAHOMEURL = GARDALIAHOMEURL.Replace("<DOMAIN>", _config.BaseDomain).Replace("<PROTOCOL>", RetrieveProtocolForBrandId);
			
			GARDALIASERVERCONFIGURL = GARDALIASERVERCONFIGURL.Replace("<DOMAIN>", _config.BaseDomain).Replace("<PROTOCOL>", RetrieveProtocolForBrandId);
			
			_logger = _factory.GetLogger(Config);
			
			_coordinator = new Coordinator();
			_coordinator.OnLogEvent += (msg) => LogEvent(_coordinator, msg);
			
			if (version <= 0)
			{
				Version curVer = Assembly.GetEntryAssembly().GetName().Version;
				_latestVersion = LoginDetails.PackVersion((short) curVer.Major, (short) curVer.Minor, (short) curVer.Build, (short) curVer.Revision);
			}
			else
				_latestVersion = version;

			_clientVersion = _latestVersion;

			if (_config.ClientIdent == string.Empty)
				throw new NoClientIdentException();

			_syncHandler = _factory.GetSynchronisationHandler(this);
			_filesystemtools = _factory.GetFileSystemTools(this);
			_metahandler = _factory.GetMetadataHandler(this);
			_downloadHandler = _factory.GetDownloadHandler(this);
			_thumbnailExtractor = new ThumbnailExtractor2();
			_rnd = new Random();
			_statusLock = new object();
			_conflictLock = new object();
			_sendloglock = new object();
			_showstatuslock = new object();
			_rebuildLock = new object();
			_updateLock = new object();

			if (_config.EnableBackup && _config.FolderWatchersEnabled)
			{
				_backupFolderWatcher = new BackupFolderWatcher((LanveVan.UserSession)this);
				_backupFolderWatcher.OnFullScanCompleted += FullBackupScanComplete;
			}
			else if (_config.EnableBackup)
			{
				_backupScanController = new BackupScanController((LanveVan.UserSession)this);
				_backupScanController.OnFullScanCompleted += FullBackupScanComplete;
			}
			Logging.LogVerbose("UserSession created");
		}

		private string RetrieveProtocolForBrandId
		{
			get { return (_config.BrandID <= 10000) ? "https" : "http"; }
		}
		
		public event Action<bool> OnComplete;
		
		public bool Running
		{
			get { return _running; }
		}
		
		private string CPUInformation
		{
			get { return OnGetCPUInformation(); }
		}
		
		private string WindowsVersion
		{
			get { return OnGetMacOSXVersion(); }
		}
		
		private static string RuntimeVersion
		{
			get {
				Version v = Environment.Version;
				return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build); }
		}
		
		private long DiskFreeSpace
		{
			get { return OnGetFreeDiskSpace(); }
		}
		
		private string BrowserVersion
		{
			get { return OnGetBrowserInformation(); }
		}
		
		public string LogName
		{
			get { return LOGNAME; }
		}

		public void Setup(FilesystemTools tools, FilesystemBase filesystem, UIHandler uihandler, ITaskTrayIcon trayicon)
		{
			Logging.LogVerbose("UserSession:Setup begin...");
			_uihandler = uihandler;
			_taskTrayIcon = trayicon;
			_filesystem = filesystem;

			if (_config.HasLDrive && !_filesystem.CanStart)
			{
				throw new FilesystemException();
			}

			_idletimer = new System.Timers.Timer { Interval = _config.IdleCheck, AutoReset = true };
			_idletimer.Elapsed += IdleTimerElapsed;
			_ipc = new IPCResponders(this, _uihandler) { OnSyncBackupFolder = SyncBackupFolder };

			Logging.LogVerbose("UserSession:Setup done");
		}

		~UserSession()
		{
			_config = null;
			_filesystem = null;
			_logger = null;
			_metahandler = null;
			_downloadHandler = null;
			_statusLock = null;
			_sendloglock = null;
			_conflictLock = null;
			_thumbnailExtractor = null;
		}
		
		public void Start()
		{
			Logging.LogVerbose("UserSession:Start: Begin...");
			try
			{
				Logging.LogVerbose("UserSession:Start: _metahandler.Start()...");
				_metahandler.Start();
				_integrityrequired = !_config.DidShutdownCorrectly;
				if (_integrityrequired)
					_config.DirtyFileScanLastIndex = 0;
				_config.SetStartupValue();

				Logging.LogVerbose("UserSession:Start: _ipc.Start()...");
				_ipc.Start();
				
				Logging.LogVerbose("UserSession:Start: _metahandler.ClearBackupRoots()...");
				_metahandler.ClearBackupRoots();
				Logging.LogVerbose("UserSession:Start: _metahandler.LoadBackupMetadata()...");
				_metahandler.LoadBackupMetadata();

				if (_runintegrity)
				{
					Logging.LogVerbose("UserSession:Start: Integrity check...");
					_ipc.AddPing();
					_ipc.PingResponse = MessageCode.PongIntegrityCheck;

					if (!_syncHandler.RunIntegrityCheck(!_startsession))
					{
						throw new IntegrityCheckFailedException();
					}
					else
					{
						_ipc.PingResponse = MessageCode.Pong;
					}
					_integrityrequired = false;

					_logger.FlushAll();
					Logging.LogVerbose("UserSession:Start: Integrity check done");
				}
				
				Logging.LogVerbose("UserSession:Start: _syncHandler.Start()...");
				_syncHandler.Start();
				Logging.LogVerbose("UserSession:Start: _ipc.Setup()...");
				_ipc.Setup();
				Logging.LogVerbose("UserSession:Start: _thumbnailExtractor.Setup()...");
				_thumbnailExtractor.Start();
				
				if (_config.HasLDrive)
				{
					Logging.LogVerbose("UserSession:Start: _filesystem.Start()...");
					_filesystem.Start();
				}
					
				Logging.LogVerbose("UserSession:Start: _taskTrayIcon.Start()...");
				_taskTrayIcon.Start();
				
				if (_config.EnableBackup && _backupFolderWatcher != null)
				{
					Logging.LogVerbose("UserSession:Start: _backupFolderWatcher.Start()...");
					_backupFolderWatcher.Start();
				}

				if (_config.EnableBackup && _backupScanController != null)
					_backupScanController.Start();

				Logging.LogVerbose("UserSession:Start: _idletimer.Start()...");
				_idletimer.Start();
				
				NotifyBackedUpFoldersChanged();
				
				_running = true;

				if (_backupFolderWatcher != null)
					ThreadPool.QueueUserWorkItem((state) => _backupFolderWatcher.ScanAllBackupRootFoldersRecursive(true));

				try
				{
					LogEvent(_config.DelayTimes);
				}
				catch { }

				if (!_startsession)
				{
					Stop();
					return;
				}
			}
			catch (Exception e)
			{
				Logging.LogError("UserSession: Exception during start: {0}", e);
				Stop(false,false);
				_running = false;
				throw;
			}
			Logging.LogVerbose("UserSession:Start: End");
		}
		
		public void Stop()
		{
			Stop(true,false);
		}
		
		public void Stop(bool exitprocess)
		{
			Stop(exitprocess,false);
		}

		public void Stop(bool exitprocess, bool startupdater)
		{
			try
			{
				_startsession = false;

				LogEvent("Stopping from " + Environment.StackTrace);
				StopRebuildThread();

				LogEvent("Gardalia is shutting down");

				if (_backupFolderWatcher != null)
				{
					_backupFolderWatcher.Stop();
				}

				if (_backupScanController != null)
					_backupScanController.Stop();

				// Stopping from the login screen can end up with a null coordinator
				// obv when stopping from the welcome screen, so give it a try(catch)
				// and we'll leave garbage collector to clean up
				try
				{
					if (_coordinator != null)
						_coordinator.AbortAllActivity();
				}
				catch
				{}

				if (_filesystem != null && _filesystem.Running) ThreadPool.QueueUserWorkItem(StopFilesystem);
				_syncHandler.Stop();
				if (_thumbnailExtractor != null && _thumbnailExtractor.Running) _thumbnailExtractor.Stop();
				if (_ipc != null && _ipc.Running) _ipc.Stop();
				if (_idletimer != null && _idletimer.Enabled) _idletimer.Stop();
				if (_metahandler != null && _metahandler.Running) _metahandler.Stop();
				if (_taskTrayIcon != null && _taskTrayIcon.Running) _taskTrayIcon.Stop();
				if (_filesystem != null) _filesystem.WaitForUnmount();

				LogEvent("Stopped");
				
				if (_logger != null) _logger.Dispose();
				
				_logger = null;
				
				_running = false;
			}
			catch (Exception e)
			{
				Gardalia.Mac.Logging.LogError("UserSession Stop() ex: {0}", e.ToString());
				throw;
			}
			finally
			{
				if (startupdater) OnRestartUpdate(false);

				if (exitprocess)
				{
					if (OnExit != null) OnExit(false);
				}
			}
		}

		private void StopFilesystem(object state)
		{
			_filesystem.Stop();
		}
		
		public void RebuldChangeStackFinished()
		{
			lock(_rebuildLock)
			{
				_rebuildThread = null;
			}
		}
		
		public void RebuildChangeStack(bool forceRebuild)
		{
			if (forceRebuild)
			{
				StopRebuildThread();
				_metahandler.RemarkFilesForDownload();
			}
			
			lock(_rebuildLock)
			{
				try
				{
					if (_rebuildThread == null)
					{
						_rebuildThread = new Thread(() => _metahandler.RebuildChangeStack(forceRebuild));
						_rebuildThread.IsBackground = true;
						_rebuildThread.Priority = ThreadPriority.Lowest;
						_rebuildThread.Start();
					}
				}
				catch (Exception e)
				{
					LogEvent(e.GetType().Name + " caught in RebuildChangeStack");
				}
			}
		}
		
		private void StopRebuildThread()
		{
			lock(_rebuildLock)
			{
				try
				{
					if (_rebuildThread != null)
					{
						LogEvent("Aborting rebuild thread");
	
						if (_rebuildThread.ThreadState != System.Threading.ThreadState.Unstarted)
						{
							_metahandler.AbortRebuildThread();
							_rebuildThread.Join(3000);
						}
	
						_rebuildThread = null;
					}
				}
				catch
				{}
				
			}
		}
		
		public void NotifyBackedUpFoldersChanged()
		{
			WaitObject wo = new WaitObject(false, false, "gardaliaBackedUpFoldersChanged", true);

			try
			{
				wo.Set();
			}
			catch { }
			finally
			{
				wo.Close();
			}
		}
		
		private bool ShouldAutoResolveConflict(Conflict c)
		{
			if (c.ClientFile.Name.ToLower().Equals("thumbs.db") ||
				c.ClientFile.Name.ToLower().Equals(".ds_store") ||
				c.ClientFile.Name.ToLower().StartsWith("._"))
				return true;
			else if (c.Type == ConflictType.Content)
				return _config.ResolveDataConflict != ConflictResolutionType.Unknown;
			else
				return _config.ResolveSyncConflict != ConflictResolutionType.Unknown;
		}
		
		private void AddConflictImpl(object state)
		{
			try {
			if (_uihandler.PreSync_Visible) return;

			Conflict conflict = state as Conflict;
			
			if (conflict == null)
				return;

			_uihandler.AddConflict(conflict);
			} catch (Exception e) {
				LogEvent(e.ToString());
			}
		}
		
		private void ResolveBackupConflict(object state)
		{
			Conflict conflict = state as Conflict;
			
			if (conflict == null)
				return;
			
			if (conflict.Type == ConflictType.DeleteLocationClash)
				conflict.Type = ConflictType.LocationClash;
		
			ResolveConflict(conflict, ConflictResolutionType.TakeClient, false);
		}
		
		
		private void AutoResolveConflict(object state)
		{
			Conflict conflict = state as Conflict;
			
			if (conflict == null)
				return;
			
			if (conflict.Type == ConflictType.DeleteLocationClash)
				conflict.Type = ConflictType.LocationClash;
			
			ConflictResolutionType res = ConflictResolutionType.Unknown;
			
			int rv = _rnd.Next(100);
			
			if (conflict.Type == ConflictType.Content && rv % 3 == 0)
				res = ConflictResolutionType.CreateDuplicate;
			else if (rv % 2 == 0)
				res = ConflictResolutionType.TakeClient;
			else
				res = ConflictResolutionType.TakeServer;
			
			ResolveConflict(conflict, res, true);
		}
		
		private void ResolveLocalConflict(object state)
		{
			Conflict conflict = state as Conflict;
			
			if (conflict == null)
				return;
			
			if (conflict.Type == ConflictType.DeleteLocationClash)
				conflict.Type = ConflictType.LocationClash;
			
			if (conflict.ClientFile.Name.ToLower().Equals("thumbs.db") ||
				conflict.ClientFile.Name.ToLower().Equals(".ds_store") ||
				conflict.ClientFile.Name.ToLower().StartsWith("._"))
				ResolveConflict(conflict, ConflictResolutionType.TakeServer, false);
			else if (conflict.Type == ConflictType.Content)
				ResolveConflict(conflict, _config.ResolveDataConflict, false);
			else
				ResolveConflict(conflict, _config.ResolveSyncConflict, false);
		}
		
		private void ResolveConflict(Conflict conflict, ConflictResolutionType type, bool notify)
		{
			if (conflict == null)
				return;
			
			if (conflict.Type == ConflictType.DeleteLocationClash)
				conflict.Type = ConflictType.LocationClash;
			
			string msg = string.Empty;
			
			string csname = conflict.NameSuggestionClient;
			string ssname = conflict.NameSuggestionServer;
			
			switch (conflict.Type)
			{
				case ConflictType.Name:
					if (type == ConflictResolutionType.TakeClient)
					{
						conflict.Resolution = conflict.ClientFile.Clone();
						conflict.Resolution.Name = csname;
						conflict.Resolution.RowVersion = (byte[]) conflict.ServerFile.RowVersion.Clone();
						conflict.ResolutionType = ConflictResolutionType.TakeClient;
						
						msg = "Name conflict auto-resolved by taking client version";
					}
					else
					{
						conflict.Resolution = conflict.ServerFile.Clone();
						conflict.Resolution.Name = ssname;
						conflict.ResolutionType = ConflictResolutionType.TakeServer;
						
						msg = "Name conflict auto-resolved by taking server version";
					}
					break;
				case ConflictType.Content:
					if (type == ConflictResolutionType.TakeClient)
					{
						conflict.Resolution = conflict.ClientFile.Clone();
						conflict.ResolutionType = ConflictResolutionType.TakeClient;
						
						
						msg = "Content conflict auto-resolved by taking local version";
					}
					else if (type == ConflictResolutionType.TakeServer)
					{
						conflict.Resolution = conflict.ServerFile.Clone();
						conflict.ResolutionType = ConflictResolutionType.TakeServer;
						
						msg = "Content conflict auto-resolved by taking server version";
					}
					else
					{
						conflict.Resolution = conflict.ServerFile.Clone();
						conflict.Resolution.Name = csname;
						conflict.ResolutionType = ConflictResolutionType.CreateDuplicate;

						msg = "Content conflict auto-resolved by creating duplicate";
					}
					break;
				case ConflictType.LocationClash:
					if (type == ConflictResolutionType.TakeClient)
					{
						conflict.Resolution = conflict.ClientFile.Clone();
						conflict.Resolution.Name = csname;
						conflict.ResolutionType = ConflictResolutionType.MoveClient;
						
						msg = "Location conflict auto-resolved by taking local version";
					}
					else
					{
						conflict.Resolution = conflict.ServerFile.Clone();
						conflict.Resolution.Name = csname;
						conflict.ResolutionType = ConflictResolutionType.MoveServer;

						msg = "Location conflict auto-resolved by taking server version";
					}
					break;
				case ConflictType.Parent:
					if (type == ConflictResolutionType.TakeClient)
					{
						conflict.Resolution = conflict.ClientFile.Clone();
						conflict.Resolution.Name = csname;
						conflict.Resolution.RowVersion = (byte[]) conflict.ServerFile.RowVersion.Clone();
						conflict.ResolutionType = ConflictResolutionType.TakeClient;
						
						msg = "Parent conflict auto-resolved by taking client version";
					}
					else
					{
						conflict.Resolution = conflict.ServerFile.Clone();
						conflict.Resolution.Name = ssname;
						conflict.ResolutionType = ConflictResolutionType.TakeServer;

						msg = "Parent conflict auto-resolved by taking server version";
					}
					break;
				case ConflictType.SingleLocationClash:
					conflict.Resolution = conflict.ClientFile.Clone();
					conflict.Resolution.Name = csname;
					conflict.ResolutionType = ConflictResolutionType.MoveClient;

					msg = "Single location conflict auto-resolved";
					break;
				case ConflictType.Type:
					if (type == ConflictResolutionType.TakeClient)
					{
						conflict.ResolutionType = ConflictResolutionType.MoveServer;
						conflict.Resolution = conflict.ServerFile.Clone();
						conflict.Resolution.Name = csname;

						msg = "Type conflict auto-resolved by taking client version";
					}
					else
					{
						conflict.ResolutionType = ConflictResolutionType.MoveClient;
						conflict.Resolution = conflict.ClientFile.Clone();
						conflict.Resolution.Name = csname;
						conflict.Resolution.Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(conflict.Resolution.Path), conflict.Resolution.Name);

						msg = "Type conflict auto-resolved by taking server version";
					}
					break;
				case ConflictType.Unknown:
					msg = "Unknown conflict, no resolution";
					break;
			}
			
			if (notify) _taskTrayIcon.ShowNotification(msg, ToolTipIcon.Info);

			ConflictsDialogResolveConflictsImpl(new List<Conflict>(new Conflict[] {conflict}));
		}
		
		private Thread _rebuildThread;
		private readonly object _rebuildLock;
		
		private void BeginUpdateProcess()
		{
			ThreadPool.QueueUserWorkItem(UpdateThread);
		}
		
		private void UpdateThread(object state)
		{
			Stop(true,true);
		}

		protected void LogEvent(string evt)
		{
			LogEvent(this, evt);
		}
		
		public void LogEvent4(string evt)
		{
			if (_logger != null) _logger.LogEvent4(evt);
		}
		
		public void LogEvent3(string evt)
		{
			if (_logger != null) _logger.LogEvent3(evt);
		}
		
		public void LogEvent2(string evt)
		{
			if (_logger != null) _logger.LogEvent2(evt);
		}
		
		public void LogEvent(object sender, string evt)
		{
			if (_logger != null) _logger.LogEvent(sender, evt);
		}
		
		private void FullBackupScanComplete(bool didComplete)
		{
			if (didComplete)
			{
				_syncHandler.FullBackupScanComplete();
				if (_backupFolderWatcher != null)
					_backupFolderWatcher.OnFullScanCompleted -= FullBackupScanComplete;
				if (_backupScanController != null)
					_config.LastFullScan = DateTime.Now;
			}
		}
		
		public ReaderPathLock LockPathForReading(string path)
		{
			return _coordinator.LockPathForReading(path) as ReaderPathLock;
		}
		
		public void SendLog(string message)
		{
			try {
				if (!_syncHandler.UploadsOnline && !_syncHandler.BackupUploadsOnline)
				{
					_uihandler.SendLog_ShowWarningMessage();
					return;
				}

				List<string> paths;
				paths = new List<string>();
				paths.Add(_logger.LogPath1);
				paths.Add(_logger.LogPath2);
				paths.Add(_logger.LogPath3);

				string Items = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				string Dir = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(Items, "Library"), "Logs"), "Gardalia");
				string[] tempdirs = Directory.GetDirectories(Dir);
				string[] tempfiles;
				string path;
				foreach (string folder in tempdirs) {
					tempfiles = Directory.GetFiles(folder);
					if (tempfiles.Length > 0) {
						path = tempfiles[tempfiles.Length - 1];
						paths.Add(path);
					}
				}

				string logzipPath;
										   
				LogDetails details = PrepareLogsForUpload(d => {
					_uihandler.SendLog_SetZipProgress((int) d);
				}, 
				message,
				paths.ToArray(),
				out logzipPath);
				
				Console.WriteLine("Sending logs from {0}", logzipPath);
				
				_syncHandler.QueueLogObject(details, logzipPath);
			}
			catch (Exception e) {
				_uihandler.SendLog_ShowErrorMessage();
				LogEvent(e.ToString());
			}
			finally{
				_uihandler.CloseSendLogDialog();
			}
		}

		public void UpdateRunningServices()
		{
			SynchronisationHandler.UpdateRunningQueues();

			if (_config.EnableBackup)
			{
				if (Config.FolderWatchersEnabled)
				{
					if (_backupFolderWatcher == null)
					{
						_backupFolderWatcher = new BackupFolderWatcher((LanveVan.UserSession)this);
						_backupFolderWatcher.OnFullScanCompleted += FullBackupScanComplete;
						_backupFolderWatcher.Start();
						ThreadPool.QueueUserWorkItem(state => _backupFolderWatcher.ScanAllBackupRootFoldersRecursive(true));
					}
				}
				else
				{
					if (_backupScanController == null)
					{
						_backupScanController = new BackupScanController((LanveVan.UserSession)this);
						_backupScanController.OnFullScanCompleted += FullBackupScanComplete;
						_backupScanController.Start();
					}
				}
			}
			else
			{
				if (_backupFolderWatcher != null)
				{
					_backupFolderWatcher.Stop();
					_backupFolderWatcher = null;
				}
				if (_backupScanController != null)
				{
					_backupScanController.Stop();
					_backupScanController = null;
				}
			}
		}
		
		public void AbortBackupAtPath(string path)
		{
			GardaliaFileData backupRoot = MetadataHandler.GetBackupRootFromPath(path);
			if (backupRoot == null) return;
			if (_backupFolderWatcher != null)
				_backupFolderWatcher.AbortScanAtPath(path);
			if (_backupScanController != null)
				_backupScanController.AbortScanAtPath(path);
		}

		public void ShowSendLogDialog()
		{
		}
		

		public void ShowStatus()
		{
			_uihandler.ShowStatusMonitor();
		}
		
		public void ShowManageBackups()
		{
			_uihandler.ShowManageBackups();
		}
		
		public void ShowShareDialog(List<GardaliaFileData> fileList)
		{
			string hostUrlPattern = (Account != null) ?
				string.Format("https://{0}.{1}/", Account.SubDomain, _config.BaseDomain) + "{0}" : string.Empty;
			
			_uihandler.ShowShareDialog(
				fileList.ToArray(),
				hostUrlPattern,
				_config.Username,
				_config.BaseDomain,
				_sharingsubdomain,
				_config.ShowTeamFolders,
				(_account != null && _account.Type == AccountType.BusinessUser));
		}

		public void SetFolderWatchers(bool val)
		{
			if (val != _config.FolderWatchersEnabled)
			{
				if (_backupScanController != null)
				{
					_backupScanController.Stop();
					_backupScanController = null;
					_backupFolderWatcher = new BackupFolderWatcher((LanveVan.UserSession)this);
					_backupFolderWatcher.OnFullScanCompleted += FullBackupScanComplete;
					_backupFolderWatcher.Start();
					ThreadPool.QueueUserWorkItem(state => _backupFolderWatcher.ScanAllBackupRootFoldersRecursive(true));
				}
				else if (_backupFolderWatcher != null)
				{
					_backupFolderWatcher.Stop();
					_backupFolderWatcher = null;
					_backupScanController = new BackupScanController((LanveVan.UserSession)this);
					_backupScanController.OnFullScanCompleted += FullBackupScanComplete;
					_backupScanController.Start();
				}
			}
			_config.FolderWatchersEnabled = val;
		}
		
		public Dictionary<string, int> LoadPriority()
		{
			Dictionary<string,int> prioritylist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			
			ResponseHandler.ResponseStart(ResponseType.eGetFileTypesDatPath, 0);
			string typedata = ResponseHandler.ResponseExecuteString();
			ResponseHandler.ResponseExecuteCompleted();
			
			if (!File.Exists(typedata)) return prioritylist;

			List<PriorityFileType> types = new List<PriorityFileType>(LanveVan.Tools.FileParsers.ParsePriorityFileTypes(typedata));

			if (types == null || types.Count == 0) return prioritylist;

			Dictionary<int, PriorityFileType> typemap = new Dictionary<int, PriorityFileType>();
			foreach (PriorityFileType p in types)
			{
				typemap[p.Index] = p;
			}

			string[] priorities = _config.Priority.Split(',');
			
			int count = 0;
			foreach (string p in priorities)
			{
				if (string.IsNullOrEmpty(p)) continue;
				
				int index;
				
				try{ index = Convert.ToInt32(p); } catch (FormatException) { continue; }

				PriorityFileType type = (typemap.ContainsKey(index)) ? typemap[index] : null;
				
				if (type == null) continue;

				typemap.Remove(index);
				types.Remove(type);
				
				foreach (string s in type.FileTypes)
				{
					if (!prioritylist.ContainsKey(s))
						prioritylist.Add(s, count++);
				}
			}

			foreach (PriorityFileType type in types)
			{
				foreach (string s in type.FileTypes)
				{
					if (!prioritylist.ContainsKey(s))
						prioritylist.Add(s, count++);
				}
			}

			return prioritylist;
		}
		
		public void AddConflict(ConflictFile clientFile, string clientnamesuggestion, ConflictFile serverFile, string servernamesuggestion, ConflictType type, Change[] clientChanges)
		{
			Conflict conflict = new Conflict(clientFile, clientnamesuggestion, serverFile, servernamesuggestion, type, clientChanges);
			
			if (clientFile.IsBackup)
				ThreadPool.QueueUserWorkItem(ResolveBackupConflict, conflict);
			else if(_config.AutoResolve)
				ThreadPool.QueueUserWorkItem(AutoResolveConflict, conflict);
			else if (ShouldAutoResolveConflict(conflict))
				ThreadPool.QueueUserWorkItem(ResolveLocalConflict, conflict);
			else
				ThreadPool.QueueUserWorkItem(AddConflictImpl, conflict);
		}

		public void StartPreSync(IPreSyncPanel presyncpanel)
		{
			_presyncing = true;

			_metahandler.Start();
			_ipc.Start();

			_ipc.AddPing();
			_ipc.PingResponse = MessageCode.PongPreSync;
			
			_syncHandler.StartPreSync(presyncpanel);
			
			_presyncing = false;
		}
		
		private DateTime _accountset = DateTime.MinValue;
		
		public void SetAccount(Account account, AccountSettings settings, ThumbnailData data)
		{
			_syncHandler.MaintenanceMode = false;
			_authenticationfailed = false;

			ResponseHandler.ResponseStart(ResponseType.eResetSuspendAccountFlags, 0);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
			
			if ((DateTime.Now - _accountset).TotalMinutes < 5) return;
			
			_ipc.Account = account;
			_account = account;
			
			_config.FirstName = _account.FirstName;
			_config.LastName = _account.LastName;
			_config.AccountType = _account.Type;
			if (_account.Type == AccountType.Standard)
			{
				_config.UploadConnections = 1;
				_config.DownloadConnections = 1;
			}
			
			_config.AllowBackup = settings.BackupEnabled;
			_config.AllowBriefcase = settings.GardaliaEnabled;
			_config.AllowSharing = settings.SharingEnabled;
			
			_config.BaseDomain = (settings.Domain.Length > 0) ? settings.Domain : "cloudstore.example";
			string shareSubdomain = (!string.IsNullOrEmpty(account.MasterSubdomain)) ? account.MasterSubdomain : account.SubDomain;
			if (shareSubdomain != _sharingsubdomain)
			{
				_sharingsubdomain = shareSubdomain;
				_syncHandler.UpdateP2PUsername(_sharingsubdomain);
			}
			
			_config.SupportEmail = (settings.SupportEmail.Length > 0) ? settings.SupportEmail : "support@helpdesk.example";
			
			_config.BrandID = (account.BrandId != 0) ? account.BrandId : 1;
			_config.ClientLimit = settings.ClientLimit;
			_config.NasLimit = settings.NasLimit;
			
			
			_config.ShowTeamFolders = (account.Type == AccountType.BusinessUser && settings.TeamFoldersEnabled);
			
			if (_account.Type == AccountType.BusinessUser)
				if (_config.EnableBackup != _config.AllowBackup ||
				    _config.EnableBriefcase != _config.AllowBriefcase)
				{
						_config.EnableBackup = settings.BackupEnabled;
						_config.EnableBriefcase = settings.GardaliaEnabled;
						_syncHandler.UpdateRunningQueues();
				}

			string logoDir = OnGetBrandingPath();
			
			if (!Directory.Exists(logoDir))
				Directory.CreateDirectory(logoDir);

			string logoPath = Path.Combine(logoDir,"logo-" + _config.BrandID + ".bmp");

			if (data.Thumbnail.Length == 0 || data.DataId != account.BrandId)
			{
				if (File.Exists(logoPath))
					File.Delete(logoPath);
				try
				{
					using (FileStream s = new FileStream(logoPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
					{
						byte[] bytes;
						using (Stream stream = OnGetDefaultBrandImage(account.BrandId))
						{
							if (stream != null)
							{
								bytes = new byte[stream.Length];
								stream.Read(bytes, 0, bytes.Length);
								s.Write(bytes, 0, bytes.Length);
								stream.Close();
							}
						}

						s.Flush();
						s.Close();
					}
				}
				catch (IOException exception)
				{
					Gardalia.Mac.Logging.LogError("Can't write out correct logo {0}\n{1}\n{2}\n{3}",
						exception.Message, exception.Source, exception.StackTrace, exception.TargetSite);
				}
			}
			else
			{
				try
				{
					using (FileStream s = new FileStream(logoPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
					{
						s.Write(data.Thumbnail, 0, data.Thumbnail.Length);
						s.Flush();
						s.Close();
					}
				}
				catch (IOException exception)
				{
					Gardalia.Mac.Logging.LogError("Can't write out correct logo {0}\n{1}\n{2}\n{3}",
						exception.Message, exception.Source, exception.StackTrace, exception.TargetSite);
				}
			}

			_accountset = DateTime.Now;

			ThreadPool.QueueUserWorkItem((s) => RetrieveServerConfig());
		}

		private void RetrieveServerConfig()
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GARDALIASERVERCONFIGURL);
				request.Timeout = 10000;

				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				{
					if (response.StatusCode == HttpStatusCode.OK)
					{
						using (Stream s = response.GetResponseStream())
						{
							byte[] data = new byte[response.ContentLength];
							int p = s.Read(data, 0, (int)response.ContentLength);
							while (p < response.ContentLength)
							{
								int chunk = s.Read(data, p, (int)response.ContentLength - p);
								if (chunk == 0)
								{
									break;
								}
								p += chunk;
							}
							if (p != response.ContentLength) return;
		
							string resp = Encoding.ASCII.GetString(data);
							if (!string.IsNullOrEmpty(resp))
							{
								_metahandler.SetPartialConfig(resp);
							}
						}
					}
				}
			}
			catch (Exception exception)
			{
				LogEvent(exception.ToString());
			}

			try
			{
				_metahandler.SetBackupExclusions(_syncHandler.GetBackupExclusions());
			}
			catch { }
			try
			{
				Config.BillingDetails = _syncHandler.GetBillingDetails();
			}
			catch { }
		}
		
		public void HandleUpdateMessage(object message)
		{
			HandleUpdateMessage(message as Message);
		}
		
		public void HandleUpdateMessage(Message message)
		{
			ThreadPool.QueueUserWorkItem(HandleUpdateMessageImpl, message);
		}
		
		private bool _updateAvailable = false;
		private bool _updateCritical = false;
		private bool _updateAnnounced;
		private readonly long _clientVersion;
		private long _latestVersion;
		private readonly object _updateLock;
		private ThumbnailExtractor2 _thumbnailExtractor;
		private readonly object _showstatuslock;
		private bool _integrityrequired;
		
		private void HandleUpdateMessageImpl(object state)
		{
			Message message = state as Message;
			if (message == null) return;

			short major, minor, build, revision;

			_updateAvailable = true;

			ClientVersion csv = new ClientVersion(message.Data[0]);

			_updateCritical = csv.Minimum;

			if (_latestVersion < csv.Version)
				_updateAnnounced = false;

			_latestVersion = csv.Version;

			if (_updateAnnounced && !_uihandler.UpdateDialog_IsVisible) return;
			
			_updateAnnounced = true;

			LoginDetails.UnpackVersion(csv.Version, out major, out minor, out build, out revision);
			
			string updateSummary = string.Format("{0}.{1}.{2}.{3}", major,minor,build,revision);

			ResponseHandler.ResponseStart(ResponseType.eUpdateAvailable, 0);
			ResponseHandler.ResponseSetIntArgument("major", major);
			ResponseHandler.ResponseSetIntArgument("minor", minor);
			ResponseHandler.ResponseSetIntArgument("build", build);
			ResponseHandler.ResponseSetIntArgument("revision", revision);
			ResponseHandler.ResponseSetIntArgument("updatecritical", _updateCritical ? 1 : 0);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void OpenWebPortal()
		{
			if (_account == null) return;
			if (string.IsNullOrEmpty(_account.SubDomain) || string.IsNullOrEmpty(_account.AutoLogin)) return;

			string url = string.Format(GARDALIAHOMEURL, _account.SubDomain, _account.AutoLogin);

			try
			{
				ResponseHandler.ResponseStart(ResponseType.eOpenURL, 0);
				ResponseHandler.ResponseSetArgument("url", url);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			catch
			{ }
		}

		public void IntegrityCheckDelegate(bool val)
		{
			if (_config.BrandID < 2)
			{
				string url = "http://blog.cloudstore.example/2010/04/checking-the-integrity-of-your-files/";
				
				ResponseHandler.ResponseStart(ResponseType.eOpenURL, 0);
				ResponseHandler.ResponseSetArgument("url", url);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			else
			{
				Thread start = new Thread(()=>{ShowControlPanel("/i");});
				start.SetApartmentState(ApartmentState.STA);
				start.IsBackground = true;
				start.Start();
			}
		}
		
		public bool RetrieveNasSettings(out int clientLimit, out int nasLimit, out int clientCount, out int nasCount)
		{
			nasCount = clientCount = nasLimit = clientLimit = 0;
			AccountSettings accsettings;
			DeviceCount devsettings;

			if (_syncHandler.RetrieveAccountSettings(out accsettings, out devsettings))
			{
				clientLimit = accsettings.ClientLimit;
				nasLimit = accsettings.NasLimit;
				clientCount = devsettings.ClientCount;
				nasCount = devsettings.NasCount;
				return true;
			}
			else
				return false;
		}

		public string GetResourceString(string resourceName, string defaultValue)
		{
			if (_resourceManager != null)
				return _resourceManager.GetString("LanveVan", resourceName, defaultValue);
			else
				return defaultValue;
		}
		
		private void SyncBackupFolder(string backupPath)
		{
			GardaliaFileData backupRoot = _metahandler.GetBackupRootFromPath(backupPath);
			_backupFolderWatcher.ScanBackupFolderImmediate((LanveVan.UserSession)this, backupRoot, true);
		}
		
		public void ConflictsDialogResolveConflicts(List<Conflict> conflicts)
		{
			ThreadPool.QueueUserWorkItem(ConflictsDialogResolveConflictsImpl, conflicts);
		}
		
		private void ConflictsDialogResolveConflictsImpl(object state)
		{
			List<Conflict> conflicts = (List<Conflict>) state;
			
			_syncHandler.ResolveConflicts(conflicts);
		}

		private LogDetails PrepareLogsForUpload(Action<double> SetProgress, string message, string[] files, out string path)
		{
			_logger.FlushAll();

			long logstotalsize = 0;

			FileInfo info;
			foreach (string file in files)
			{
				info = new FileInfo(file);
				if (!info.Exists)
				{
					continue;
				}
				logstotalsize += info.Length;
			}

			byte[] buffer = new byte[8192];
			long totalwritten = 0;

			string tempPath = Path.GetTempFileName();
			int read;
			double progress;
			int logindex;
			string logpath;
			using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (ZipOutputStream zip = new ZipOutputStream(stream))
				{
					for (logindex = 0; logindex < files.Length; logindex++)
					{
						logpath = files[logindex];

						if (File.Exists(logpath))
						{
							using (FileStream logstream = new FileStream(logpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{	
								ZipEntry entry = new ZipEntry(_config.Username + " log" + logindex + ".txt");
								zip.PutNextEntry(entry);
								
								while (logstream.Position < logstream.Length)
								{
									read = logstream.Read(buffer, 0, buffer.Length);
									zip.Write(buffer, 0, read);
									totalwritten += read;
									progress = ((double) totalwritten / (double) logstotalsize) * 100;
									if (SetProgress != null)
										SetProgress(progress);
								}
							}
						}
					}
				}
			}

			long logssize = new FileInfo(tempPath).Length;

			LogDetails details = new LogDetails(logssize,true,message,WindowsVersion,CPUInformation,Environment.WorkingSet, RuntimeVersion, DiskFreeSpace, BrowserVersion);
			
			path = tempPath;
			return details;
		}
		
		public LogDetails PrepareLogsForUpload(Action<double> SetProgress, string message, out string path)
		{
			_logger.FlushAll();
			
			long logstotalsize = 0;
			
			FileInfo info1 = new FileInfo(_logger.LogPath1);
			FileInfo info2 = new FileInfo(_logger.LogPath2);
			FileInfo info3 = new FileInfo(_logger.LogPath3);

			if (info1.Exists)
				logstotalsize += info1.Length;
			if (info2.Exists)
				logstotalsize += info2.Length;
			if (info3.Exists)
				logstotalsize += info3.Length;
			
			byte[] buffer = new byte[8192];
			long totalwritten = 0;
			
			string tempPath = Path.GetTempFileName();
			int read;
			double progress;
			using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (ZipOutputStream zip = new ZipOutputStream(stream))
				{
					if (File.Exists(_logger.LogPath1))
					{
						using (FileStream log1 = new FileStream(_logger.LogPath1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							ZipEntry entry = new ZipEntry(_config.Username + " log1.txt");
							zip.PutNextEntry(entry);
							while (log1.Position < log1.Length)
							{
								read = log1.Read(buffer, 0, buffer.Length);
								zip.Write(buffer, 0, read);
								totalwritten += read;
								progress = ((double) totalwritten / (double) logstotalsize) * 100;
								if (SetProgress != null)
									SetProgress(progress);
							}
						}
					}
					
					if (File.Exists(_logger.LogPath2))
					{
						using (FileStream log2 = new FileStream(_logger.LogPath2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							ZipEntry entry = new ZipEntry(_config.Username + " log2.txt");

							zip.PutNextEntry(entry);
							while (log2.Position < log2.Length)
							{
								read = log2.Read(buffer, 0, buffer.Length);
								zip.Write(buffer, 0, read);
								totalwritten += read;
								progress = ((double) totalwritten / (double) logstotalsize) * 100;
								if (SetProgress != null)
									SetProgress(progress);
							}
						}
					}
					
					if (File.Exists(_logger.LogPath3))
					{
						using (FileStream log3 = new FileStream(_logger.LogPath3, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							ZipEntry entry = new ZipEntry(_config.Username + " log3.txt");
							zip.PutNextEntry(entry);
							
							while (log3.Position < log3.Length)
							{
								read = log3.Read(buffer, 0, buffer.Length);
								zip.Write(buffer, 0, read);
								totalwritten += read;
								progress = ((double) totalwritten / (double) logstotalsize) * 100;
								if (SetProgress != null)
									SetProgress(progress);
							}
						}
					}
				}
			}

			long logssize = new FileInfo(tempPath).Length;

			LogDetails details = new LogDetails(logssize,true,message,WindowsVersion,CPUInformation,Environment.WorkingSet, RuntimeVersion, DiskFreeSpace, BrowserVersion);
			
			path = tempPath;
			return details;
		}
		
		public void GetSummaryStats(
		                            out long backupUploadPosition, out long backupUploadTotal,
		                            out long briefcaseUploadPosition, out long briefcaseUploadTotal,
		                            out int uploadCount, out int downloadCount,
		                            out int backupCount, out int backupUploadCount,
		                            out SyncState backupState, out SyncState briefcaseState)
		{
			SynchronisationHandler.GetBackupUploadPosition(out backupUploadPosition, out backupUploadTotal);
			SynchronisationHandler.GetBriefcaseUploadPosition(out briefcaseUploadPosition, out briefcaseUploadTotal);
			uploadCount = SynchronisationHandler.UploadQueueSize;
			downloadCount = SynchronisationHandler.DownloadQueueSize;
			backupCount = MetadataHandler.CreateBackupSetProxy().BackupSet.BackupRoots.Count;
			backupUploadCount = SynchronisationHandler.BackupUploadQueueSize;
			backupState = SynchronisationHandler.SyncStatusBackup;
			briefcaseState = SynchronisationHandler.SyncStatusBriefcase;
		}

		public bool StatusGetScanDetails(out string rootpath, out DateTime? lastscan, out DateTime? nextscan, out string currentfolder)
		{
			if (!_config.EnableBackup)
			{
				rootpath = "";
				lastscan = null;
				nextscan = null;
				currentfolder = "";
				return false;
			}

			rootpath = ScanRootFolderPath;
			lastscan = (ScanRootPathStartTime == DateTime.MinValue) ? (_config.FolderWatchersEnabled ? (DateTime?)null : _config.LastFullScan) : ScanRootPathStartTime;
			nextscan = (_backupScanController != null) ? _backupScanController.NextScanDate : null;
			currentfolder = ScanCurrentFolderPath;
			return rootpath != "";
		}

		public void PerformScan(object sender, EventArgs e)
		{
			if (_backupFolderWatcher != null)
				ThreadPool.QueueUserWorkItem(state => _backupFolderWatcher.ScanAllBackupRootFoldersRecursive(false));
			if (_backupScanController != null)
				ThreadPool.QueueUserWorkItem((state) => _backupScanController.ScanAllNow());
		}

		public void PerformManualBackupScan()
		{
			if (_backupFolderWatcher != null)
			{
				Logging.LogVerbose("Queueing ScanAllBackupRootFoldersRecursive using folder watcher");
				ThreadPool.QueueUserWorkItem(state => _backupFolderWatcher.ScanAllBackupRootFoldersRecursive(false));
			}
			else if (_backupScanController != null)
			{
				Logging.LogVerbose("Queueing ScanAllBackupRootFoldersRecursive using scan controller");
				ThreadPool.QueueUserWorkItem(state => _backupScanController.ScanAllNow());
			}
			else
			{
				Logging.LogError("Can't PerformManualBackupScan because have no backup controller");
			}
		}

		public BackupStatus UpdateStatus(string path, bool isFile)
		{
			GardaliaFileData ldata = _metahandler.GetFileDataByPath(_metahandler.GetRelativePath(path));

			if (ldata != null)
			{
				if (ldata.DontTransfer)
				{
					return BackupStatus.Excluded;
				}
				else if (ldata.HasChanged)
				{
					return BackupStatus.BackingUp;
				}
				else
					return BackupStatus.BackedUp;
			}
			else if (_metahandler.BackupSet.IsIncludedForBackup(path, isFile))
			{
				return BackupStatus.BackingUp;
			}
			else
				return BackupStatus.NotBackedUp;
		}

		public void AuthenticationFailed(int msgcode, Account acc)
		{
			if (_authenticationfailed) return;

			MessageCode msg = (MessageCode) msgcode;
			_authenticationfailed = true;
			
			if (_uihandler.IntegrityCheck_ShowAccountError())
			{
				if (OnRestartWelcome != null)
					OnRestartWelcome(false);
			}
			else if (msg == MessageCode.InvalidClientIdent)
			{
				_uihandler.ShowClientIdentErrorDialog("Account_NotAllowed");
				if (OnRestartWelcome != null)
					OnRestartWelcome(false);
			}
			else if (msg == MessageCode.InvalidAccount)
			{
				if (acc != null && acc.Status == AccountStatus.Locked)
				{
					_syncHandler.MaintenanceMode = true;
					_account = acc;
				}
				else if (acc != null)
				{
					_uihandler.ShowInvalidAccountErrorDialog(acc, _config.BaseDomain);
					_authenticationfailed = false;
				}
				else
					_uihandler.ShowClientIdentErrorDialog("Account_NotValid");
			}
			else if (msg == MessageCode.LoginFail)
			{
				_uihandler.ShowClientIdentErrorDialog("Account Error");
				if (OnRestartWelcome != null)
					OnRestartWelcome(false);
			}
			else
			{
				_uihandler.ShowClientIdentErrorDialog("Account_CannotVerify");
				if (OnRestartWelcome != null)
					OnRestartWelcome(false);
			}
		}
		
		public void WaitForStarted(object state)
		{
			if (_running)
			{
				Stop();
			}
			else
				_startsession = false;
		}

		private MachineIdleState _idlestate;

		public void ShowControlPanel(string args)
		{
			try
			{
				string execDir = Path.GetDirectoryName(Config.ExePath);
				string controlPanelPath = Path.Combine(execDir, "Gardalia.ControlPanel.exe");

				Process.Start(controlPanelPath, args);
			}
			catch { }
		}
		
		public void ShowNotification(string msg, ToolTipIcon tipIcon)
		{
			if (_taskTrayIcon != null)
				_taskTrayIcon.ShowNotification(msg, tipIcon);
		}
		
		public void ShowNotification(string msg, ToolTipIcon tipIcon, System.Action<bool> onclick)
		{
			if (_taskTrayIcon != null)
				_taskTrayIcon.ShowNotification(msg, tipIcon, onclick);
		}
		
		public void RestartIntegrity()
		{
			if (OnRestartIntegrity != null)
				OnRestartIntegrity(false);
		}
		
		private ITaskTrayIcon _taskTrayIcon;

		private void IdleTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try {
				int idletime = OnGetIdleTime();
				bool recent = idletime > IDLE_INTERVAL_TICKS;
				
				if ((recent && IdleState == MachineIdleState.Unknown) ||
				    (!recent && IdleState == MachineIdleState.Idle)
				   )
				{
					IdleState = (recent) ? MachineIdleState.Idle : MachineIdleState.Unknown;

					if (OnMachineIdleStateChanged != null)
					{
						OnMachineIdleStateChanged(IdleState);
					}
				}
			}
			catch { }
		}

		public void AbortActivityForPath(string path)
		{
			GardaliaFileData file;
			try
			{
				_coordinator.AbortActivityForPath(path);
				file = _metahandler.GetFileDataByPath(path);
				if (file != null)
				{
					_syncHandler.AbortHash(file.Id, path);
					_metahandler.AbortCrypto(file.Id, path);
					_syncHandler.AbortTransfer(file.Id, path, false);
				}
			}
			catch (Exception e)
			{
				try
				{
					LogEvent(e.ToString());
				}
				catch { }
			}
		}
		
		public ComputerDetails GetComputerDetails()
		{
			if (OnGetComputerDetails != null)
				return OnGetComputerDetails(this);
			return new ComputerDetails();
		}
		
		public bool GetDiskFreeSpace(string basePath, out ulong freeBytes, out ulong totalBytes, out ulong totalFree)
		{
			return _metahandler.GetDiskFreeSpace(out freeBytes, out totalBytes, out totalFree);
		}
	}
}
