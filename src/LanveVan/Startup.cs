/*
 * Runs the client's startup: decides from stored configuration whether to show the welcome flow or
 * start a user session directly, with or without an integrity check, and keeps the resulting
 * session in static state for the rest of the program. Main only raises thread-pool limits and
 * logs. MainAsyncStart takes a named mutex, picks the path, and turns each startup exception into
 * an error dialog. Pre-sync stores requeued items that a later StartUserSession hands to the sync
 * handler. Every query to the native host uses the same sequence: ResponseStart, then
 * ResponseExecute or ResponseExecuteString, then ResponseExecuteCompleted.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Configuration;


using Gardalia.UI;

namespace LanveVan
{
    public class Startup
    {
        /// <summary>
        /// Kind of restart asked for by the session's restart callbacks; None is the value until
        /// one of them fires.
        /// </summary>
        private enum RestartFlags { Integrity, Welcome, None, Update };

        /// <summary>
        /// Named mutex used to detect a second running instance; _mutexAcquired records whether
        /// this thread owns it, so the finally block in MainAsyncStart releases it only when owned.
        /// </summary>
        private static Mutex _mutex;
        private static bool _mutexAcquired = false;

        /// <summary>
        /// Sent to the welcome GUI as the "login" argument (1 or 0). It stays true unless a
        /// MainAsyncStart branch clears it.
        /// </summary>
        private static bool _showlogin = true;

		private static Welcome _welcome;
        private static UserSession _session;
		/// <summary>
		/// Filled at the end of a successful pre-sync and handed to the sync handler by
		/// StartUserSession, but only when no integrity check runs.
		/// </summary>
		private static Gardalia.Synchronisation.SyncObject[] _requeuedItems;

        private static RestartFlags _restartflag = RestartFlags.None;
        /// <summary>
        /// Set by Main from the command line and updated by MainAsyncStart; the parameterless
        /// StartUserSession passes it on.
        /// </summary>
        private static bool _runIntegrity = false;

        /// <summary>
        /// Null until StartRestoreManager runs; each call replaces the instance.
        /// </summary>
        private static Gardalia.Mac.RestoreManager _restoreManager = null;
        
        /// <summary>
        /// Created in MainAsyncStart; until then StatusMonitorTimerUpdate returns without doing
        /// anything.
        /// </summary>
        private static Gardalia.Mac.StatusMonitor _statusMonitor;

        public static UserSession UserSession
        {
            get { return _session; }
        }
        
        public static Welcome Welcome
        {
            get { return _welcome; }
        }

        public static Gardalia.Mac.RestoreManager RestoreManager
        {
            get { return _restoreManager; }

        }
                


        /// <summary>
        /// Only an exact, case-sensitive match of the first argument with "RunIntegrityCheck" turns
        /// on the integrity check; any other value leaves it off.
        /// </summary>
        public static void Main(string[] args)
        {
            if (String.Compare(args[0], "RunIntegrityCheck") == 0)
            {
                _runIntegrity = true;
            }
            // Registered before anything else so that later failures on any thread reach the
            // fatal-exception logging.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            int maxWorkerThreads, maxIoThreads;
            // Thread-pool limits are only raised to a floor of 100, never lowered. For example, 50
            // workers and 1000 I/O threads become 100 and 1000.
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxIoThreads);
            if (maxWorkerThreads < 100) maxWorkerThreads = 100;
            if (maxIoThreads < 100) maxIoThreads = 100;
            ThreadPool.SetMaxThreads(maxWorkerThreads, maxIoThreads);
            Gardalia.Mac.Logging.LogNormal(String.Format("Started Mono runtime ({0}, {1}, _runIntegrity {2}, max threads (pool) {3}/{4})", Configuration.StaticServerAddress, args[0], _runIntegrity, maxWorkerThreads, maxIoThreads));
            // If the runtime has already begun shutting down, the user gets the shutting-down
            // error message instead of a silent exit.
            if (Environment.HasShutdownStarted)
            {
                Startup.ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.ShuttingDown));
            }
        }

        /// <summary>
        /// Logs through the session when one exists, otherwise to the global log. Each step has its
        /// own try, so a failure while logging cannot stop the session from being stopped or the
        /// startup value from being written.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (_session != null)
            {
                try
                {
                    _session.LogEvent(_session, "Fatal exception in Gardalia.exe:\r\n" + e.ExceptionObject.ToString());
                }
                catch{}
                try
                {
                    _session.Stop(false);
                }
                catch{}
            }
            else
            {
                Gardalia.Mac.Logging.LogNormal("Fatal exception in Gardalia.exe:\r\n" + e.ExceptionObject.ToString());
            }
            
            try
            {
                // A fresh Configuration is used because no session may exist at this point.
                Configuration config = new Configuration();
                config.SetStartupValue();
            }
            catch{}
        }

        /// <summary>
        /// Chooses between the welcome GUI and a direct session start. Expected failures show a
        /// dialog and are swallowed; database and unexpected errors show a dialog and are rethrown.
        /// </summary>
        public static void MainAsyncStart()
        {
            try
            {
				Gardalia.Mac.Logging.LogVerbose("Startup::MainAsyncStart: Begin...");

                bool showSync = false;
                
                _statusMonitor = new Gardalia.Mac.StatusMonitor();
                // The mutex is created unowned and then claimed with a 500 ms wait. The createdNew
                // value from the constructor is overwritten by the WaitOne result, so
                // _mutexAcquired means "owned by this thread". The finally block releases it, so
                // it is held only while this method runs.
                _mutex = new Mutex(false, @"Local\LanveVan", out _mutexAcquired);
                _mutexAcquired = _mutex.WaitOne(500, false);
                if (!_mutexAcquired)
                {
                    //Another instance started. Don't continue
                    throw new Gardalia.Exceptions.AlreadyRunningException();
                }

				// The welcome flow is needed when no user has logged in before or the stored key
				// for that user is gone.
				if (Configuration.LastUsedUserName == string.Empty || !Configuration.StaticUserKeyExists(Configuration.LastUsedUserName))
				{
					Gardalia.Mac.Logging.LogVerbose("Will show Welcome because last user name was empty or didn't exist");
					showSync = true;
				}
				else
				{
					Configuration config = new Configuration();
                    // With CacheFolder "F" and CacheName "N" the path is F/.LD/N; an empty
                    // CacheName uses F itself.
                    string cachePath = config.CacheName == "" ? config.CacheFolder : Path.Combine(config.CacheFolder, Path.Combine(".LD", config.CacheName));


				    // Only the first matching branch runs, so their order matters. An invalid
				    // config leads to welcome, and login is offered only when both username and
				    // password are present.
				    if (!config.IsValid)
					{
						_showlogin = (config.Username != "" && config.Password != "");
						if (config.Username == "")
							Gardalia.Mac.Logging.LogVerbose("Will show Welcome because config is invalid (because username is empty)");
						else if (config.Password == "")
							Gardalia.Mac.Logging.LogVerbose("Will show Welcome because config is invalid (because password is empty)");
						else
							Gardalia.Mac.Logging.LogVerbose("Will show Welcome because config is invalid");
						showSync = true;
					}
					else if (config.IntegritySyncTime.Length == 0 && config.PreSyncTime.Length != 0)
					{
						_showlogin = false;
						Gardalia.Mac.Logging.LogVerbose("Will show integrity because previous presync failed");
						showSync = false;
						_runIntegrity = true;
					}
					else if (config.LastDownSync.Length == 0 && config.PreSyncTime.Length == 0 && config.IntegritySyncTime.Length == 0 && config.HasLDrive)
					{
                        if (Directory.Exists(cachePath))
					    {
                            _runIntegrity = true;
                        }
						else
                        {
                            Gardalia.Mac.Logging.LogVerbose("Will show Welcome because we have never done a sync");
						    showSync = true;
						    _showlogin = false;
                        }
					}
					else if (!Directory.Exists(cachePath))
					{
						_showlogin = false;
						Gardalia.Mac.Logging.LogVerbose("Will show Welcome because cache is empty");
						showSync = true;
						_runIntegrity = false;
					}
					else if (!_runIntegrity)
					{
						_runIntegrity = config.IntegritySyncTime.Length > 0;
					}
				}

				// Both handlers are attached before RunWelcome, so the GUI's callbacks can reach
				// them.
				if (showSync)
				{
                    _welcome = new Welcome();
					_welcome.OnSetBriefcaseRootId += welcome_SetBriefcaseRootId;
					_welcome.OnGetTeamFolderCount += welcome_GetTeamFolderCount;
                    RunWelcome();
                }
                else
                {
                    // firstrun is false here, so the "ready for use" notification is not shown on
                    // a normal start.
                    StartUserSession(_runIntegrity, false);
                }

				Gardalia.Mac.Logging.LogVerbose("Startup::MainAsyncStart: End");
			}
			catch (Gardalia.Exceptions.ConfigurationException ce)
			{
				// A configuration error asks for a reinstall; the exception is not rethrown.
				LanveVan.Tools.EventLog.WriteEntry("An error occurred when starting Gardalia:\r\n\r\n" + ce.ToString(), EventLogEntryType.Error);
				ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.Reinstall));
			}
			catch (Gardalia.Exceptions.AlreadyRunningException)
			{
				// Another instance already running, exit this thread, mainloop will exit too
				ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.AlreadyRunning));
			}
			catch (Gardalia.Exceptions.FilesystemException fe)
			{
				LanveVan.Tools.EventLog.WriteEntry("An error occurred when starting Gardalia:\r\n\r\n" + fe.ToString(), EventLogEntryType.Error);
				ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.Restart));
			}
			catch (Gardalia.Exceptions.IntegrityCheckFailedException ie)
			{
				// A failed integrity check writes the startup value and is logged, but no dialog
				// is shown.
				Configuration config = new Configuration();
				config.SetStartupValue();
				LanveVan.Tools.EventLog.WriteEntry("An error occurred when starting Gardalia:\r\n\r\n" + ie.ToString(), EventLogEntryType.Error);
			}
            catch (SQLiteException se)
            {
				SQLiteErrorCode code = se.ResultCode;
				switch (code)
				{
					case SQLiteErrorCode.Corrupt:
						// Corrupt db, ask for a restart with an integrity check
						LanveVan.Tools.EventLog.WriteEntry("An error occurred when starting Gardalia (Database corrupted):\r\n\r\n" + se.ToString(), EventLogEntryType.Error);
						// A corrupt database passes true so the dialog offers a restart with an
						// integrity check. The exception is then rethrown.
						ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.Restart), true);
						throw;

					default:
						LanveVan.Tools.EventLog.WriteEntry("An error occurred when starting Gardalia (Database error):\r\n\r\n" + se.ToString(), EventLogEntryType.Error);
						ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.Restart));
						throw;
				}
            }
            catch (Exception ee)
            {
				LanveVan.Tools.EventLog.WriteEntry("An error occurred when starting Gardalia:\r\n\r\n" + ee.ToString(), EventLogEntryType.Error);
                ShowStartupErrorDialog(StartupErrorDialog.GetStartupErrorMsg(ErrorSeverity.Restart));
                throw;
            }
            finally
            {
                // The flag is cleared before the release so it cannot be released twice.
                // ApplicationException, which ReleaseMutex throws when the mutex is not owned, is
                // ignored.
                if (_mutexAcquired == true)
                {
                    _mutexAcquired = false;
                    try
                    {
                        _mutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Uses a throwaway Welcome just for verification. InvalidAccount with an account object
        /// present becomes 0; any other result is returned as its enum value cast to int.
        /// </summary>
        public static int VerifyUserAndPassword(string username, string password)
        {
            Gardalia.Objects.Account account;
            Gardalia.Objects.AccountSettings settings;
            Welcome welcome = new Welcome();
			Gardalia.Objects.VerifyResult verifyResult = welcome.dialog_OnVerifyAccount(username, password, out account, out settings);

			// Hmm, it's a bit to complicated to communicate what http error code we get back, 
			// so we just return 0 for now
			if (verifyResult == Gardalia.Objects.VerifyResult.InvalidAccount && account != null)
				return 0;
			else
				return (int)verifyResult;
        }

        /// <summary>
        /// When runIntegrityCheck is true, the host dialog is asked to offer an integrity check.
        /// </summary>
        private static void ShowStartupErrorDialog(string message, bool runIntegrityCheck)
        {
            Gardalia.Mac.Facade.ShowErrorDialog(message, runIntegrityCheck);
        }

        private static void ShowStartupErrorDialog(string message)
        {
            ShowStartupErrorDialog(message, false);
        }

        /// <summary>
        /// The host expects the arguments between ResponseStart and ResponseExecute; "login"
        /// carries 1 or 0 from _showlogin.
        /// </summary>
        private static void RunWelcome()
        {
            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eRunWelcomeGUI, 0);
            Gardalia.Mac.ResponseHandler.ResponseSetIntArgument("login", _showlogin ? 1 : 0);
            Gardalia.Mac.ResponseHandler.ResponseExecute();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Passes firstrun true, so the ready notification can be shown.
        /// </summary>
        public static void StartUserSession()
        {
			StartUserSession(_runIntegrity, true);
        }


		/// <summary>
		/// Makes sure the metadata database exists and is current, builds and wires the session,
		/// starts it and the restore manager, then tells the host. Exceptions are logged and
		/// rethrown.
		/// </summary>
		public static void StartUserSession(bool RunIntegrity, bool firstrun)
		{
		    try
		    {
				Gardalia.Mac.Logging.LogNormal("Startup:StartUserSession: Begin... (runIntegrity {0}, firstrun {1})", RunIntegrity, firstrun);

				Configuration config = new Configuration();

				// Make sure runIntegrity gets the right value
				short major, minor, revision, build;
				GetMacClientVersion(out major, out minor, out build, out revision);
                // A recorded integrity sync time forces the check even when the caller passed
                // false.
                RunIntegrity = RunIntegrity || config.IntegritySyncTime.Length > 0;
				
				Gardalia.Interfaces.IFactory factory = new MacFactory();
				Gardalia.Localisation.LocalisationManager localisation = factory.GetLocalisationManager() as Gardalia.Localisation.LocalisationManager;
				bool StartSession = true;

                Gardalia.Mac.Logging.LogVerbose(
                    "DoesDBExsist " + Gardalia.Factory.Metadata.SQLiteMetaHandler.DoesDBExist(config) +
                    ", IsDbUpdateRequired " + Gardalia.Factory.Metadata.SQLiteMetaHandler.IsDbUpdateRequired(config));

                // A missing database is rebuilt by the integrity check. An existing one that needs
                // updating is upgraded now, and Success is read once Start returns.
                if (!Gardalia.Factory.Metadata.SQLiteMetaHandler.DoesDBExist(config))
                {
                    RunIntegrity = true;
                }
                else if (Gardalia.Factory.Metadata.SQLiteMetaHandler.IsDbUpdateRequired(config))
                {
                    Gardalia.Interfaces.ILogger logger = factory.GetLogger(config);
                    Gardalia.Factory.Metadata.SQLite.SQLiteDBUpdater updater = new Gardalia.Factory.Metadata.SQLite.SQLiteDBUpdater(config, localisation, logger);

                    updater.Start();
                    // The logger is disposed before the Success check, so it is closed even when
                    // the update failed.
                    logger.Dispose();
                    if (!updater.Success)
                    {
                        // Caught below, logged and rethrown to the caller.
                        throw new Exception("Error during DB Update process, see logs for details");
                    }
                }
                
                long commsversion = Gardalia.Objects.LoginDetails.PackVersion(major, minor, revision, build);

				// A second start without Stop, which clears _session, trips this assertion.
				Gardalia.Mac.MacDebug.DebugAssert(_session == null, "_session must be null");
                _session = new UserSession(config.Username, factory, commsversion);
				Gardalia.Mac.Logging.LogVerbose("StartUserSession: Setup file system tools...");
				_session.Setup(new FilesystemTools(_session), new Filesystem(_session), new UIHandler(_session), new MacTaskTrayIcon());
                // Each restart callback only records a RestartFlags value; the bool argument is
                // ignored.
                _session.OnRestartIntegrity += delegate(bool b) { RestartIntegrity(); };
                _session.OnRestartUpdate += delegate(bool b) { RestartUpdate(); };
                _session.OnRestartWelcome += delegate(bool b) { RestartWelcome(); };
                _session.OnGetCPUInformation += CPUInformation;
                _session.OnGetBrowserInformation += GetBrowserInformation;
                _session.OnExit += delegate(bool b) { Application.Exit(); };
                _session.OnGetExecutablePath += delegate() { return Application.ExecutablePath; };
                _session.OnGetMacOSXVersion += MacOSXVersion;
                _session.OnGetFreeDiskSpace += FreeDiskSpace;
                _session.OnGetIdleTime += delegate() { return Gardalia.Mac.Facade.GetSystemIdleTime();};
                // Branding files are read from Library/Application Support/Gardalia under the
                // user's home folder.
                _session.OnGetBrandingPath += delegate() { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Library/Application Support/Gardalia"; };
                _session.OnGetDefaultBrandImage += _session_OnGetDefaultBrandImage;

                    
				_session.OnGetComputerDetails += GetComputerDetails;

				Gardalia.Mac.Logging.LogVerbose("StartUserSession: Run integrity check? {0}", RunIntegrity);
				// Both values must be set before Start, which reads them.
				_session.RunIntegrity = RunIntegrity;
				_session.StartSession = StartSession;

				// Items requeued by a pre-sync are added only when no integrity check runs.
				if (!RunIntegrity && _requeuedItems != null && _requeuedItems.Length > 0)
				{
					Gardalia.Mac.Logging.LogVerbose("SStartUserSession: ync handle, adding requeued items...");
					_session.SynchronisationHandler.AddRequeuedItems(_requeuedItems);
				}

				Gardalia.Mac.Logging.LogVerbose("StartUserSession: Session start...");
				_session.Start();
				
				Gardalia.Mac.Logging.LogVerbose("StartUserSession: Starting restore manager...");
				// The restore manager is created only after the session has started.
				StartRestoreManager();
				
				Gardalia.Mac.Logging.LogVerbose("StartUserSession: End");
                // Tells the host that the session is running; this message takes no arguments.
                Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eUserSessionHasStarted, 0);
                Gardalia.Mac.ResponseHandler.ResponseExecute();
                Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				
                // StartSession is read back after Start; the notification also needs firstrun.
                if (_session.StartSession)
				{
                    if (firstrun) _session.TrayIcon.ShowNotification("Your Gardalia is now ready for use", ToolTipIcon.Info);
				}
                Gardalia.Mac.Logging.LogNormal("Startup:StartUserSession: End");
            }
			catch (Exception e)
			{
				Gardalia.Mac.Logging.LogError("Startup:StartUserSession: Exception! {0}", e);
                throw;
			}
		}

        public static void HandleMigratorEvent(int e)
        {
            
        }


        /// <summary>
        /// Wires a session the same way as StartUserSession, but checks no database, never calls
        /// Start, and runs no integrity check. Only backup metadata is loaded.
        /// </summary>
        public static void StartUserSessionForBackup()
        {
            try
			{
				Gardalia.Mac.Logging.LogNormal("Startup:StartUserSessionForBackup: Begin...");
				
                Configuration config = new Configuration();

                short major, minor, revision, build;
                GetMacClientVersion(out major, out minor, out build, out revision);
				
				Gardalia.Interfaces.IFactory factory = new MacFactory();
                long commsversion = Gardalia.Objects.LoginDetails.PackVersion(major, minor, revision, build);
				Gardalia.Mac.MacDebug.DebugAssert(_session == null, "_session must be null");
                _session = new UserSession(config.Username, factory, commsversion);
				_session.Setup(new FilesystemTools(_session), new Filesystem(_session), new UIHandler(_session), new MacTaskTrayIcon());
                _session.OnRestartIntegrity += delegate(bool b) { RestartIntegrity(); };
                _session.OnRestartUpdate += delegate(bool b) { RestartUpdate(); };
                _session.OnRestartWelcome += delegate(bool b) { RestartWelcome(); };

                _session.OnGetCPUInformation += CPUInformation;
                _session.OnGetBrowserInformation += GetBrowserInformation;
                _session.OnExit += delegate(bool b) { Application.Exit(); };
                _session.OnGetExecutablePath += delegate() { return Application.ExecutablePath; };
                _session.OnGetMacOSXVersion += MacOSXVersion;
                _session.OnGetFreeDiskSpace += FreeDiskSpace;
                _session.OnGetBrandingPath += delegate() { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Library/Application Support/Gardalia"; };
                _session.OnGetDefaultBrandImage += _session_OnGetDefaultBrandImage;
                _session.OnGetIdleTime += delegate() { return Gardalia.Mac.Facade.GetSystemIdleTime();};
                
                _session.OnGetComputerDetails += GetComputerDetails;
                
				StartRestoreManager();
                
                try
                {
                    _session.MetadataHandler.LoadBackupMetadata();
                }
                catch
                {
                    // It's okey, we should in worst case create the persashown db when the user is about to remove the backup completely
                }
                
                Gardalia.Mac.Logging.LogNormal("Startup:StartUserSessionForBackup: End");
            }
			catch (Exception)
			{
                // Rethrows unchanged; the catch adds no handling.
                throw;
			}
        }

        public static void StartRestoreManager()
        {   
            _restoreManager = new Gardalia.Mac.RestoreManager();
        }

        /// <summary>
        /// Asks the host for the application resources folder and opens logo-{brandid}.bmp there,
        /// falling back to logo-1.bmp. For example, brand 7 opens logo-7.bmp if it exists,
        /// otherwise logo-1.bmp. If the fallback is also missing, FileStream throws. The caller
        /// owns the returned stream and must dispose it.
        /// </summary>
        static Stream _session_OnGetDefaultBrandImage(int brandid)
        {   
            //get path to the LanveVan application package
            Gardalia.Mac.ResponseHandler.ResponseStart( Gardalia.Mac.ResponseType.eGetPathToApplicationResources, 0 );
            string appPath = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
            if (File.Exists(Path.Combine(appPath, String.Format("logo-{0}.bmp", brandid)) ))
            {
                appPath = Path.Combine(appPath, String.Format("logo-{0}.bmp", brandid)); 
                return new FileStream(appPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            else
            {
                appPath = Path.Combine(appPath, "logo-1.bmp"); 
                return new FileStream(appPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }        
        }

        /// <summary>
        /// Returns the host's answer as-is. MacOSXVersion and GetBrowserInformation follow the same
        /// pattern.
        /// </summary>
        static private string CPUInformation()
        {
            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetCPUInformation, 0);
            string str = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();            
            return str;
        }

        static private string MacOSXVersion()
        {   
            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetMacOSXVersion, 0);
            string str = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();            
            return str;
        }

        /// <summary>
        /// The host reports free space in gigabytes as an invariant-culture decimal string, which
        /// is converted to bytes. For example, "2.5" gives 2.5 × 1073741824 = 2684354560. A
        /// non-numeric string makes float.Parse throw.
        /// </summary>
        static private long FreeDiskSpace()
        {   
            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetFreeDiskSpace, 0);
            string str = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();

            // 1024³ = 1073741824 still fits in an int, so the constant expression does not
            // overflow.
            const long oneGB = 1024 * 1024 * 1024;
            float inGB = float.Parse(str, System.Globalization.CultureInfo.InvariantCulture) * (float)oneGB;
            return (long)inGB;
        }

        static private string GetBrowserInformation()
        {            
            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetBrowserInformation, 0);
            string str = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();            
            return str;
        }
        
        /// <summary>
        /// Copies the machine fields from the session's config and logs each one at verbose level.
        /// </summary>
        static private Gardalia.Objects.ComputerDetails GetComputerDetails(Gardalia.Interfaces.IUserSession session)
		{
			Gardalia.Objects.ComputerDetails Details = new Gardalia.Objects.ComputerDetails();

			Details.HostName = session.Config.HostName;
			Details.Identifier = session.Config.ComputerIdentifier;
			Details.OSVersion = session.Config.OSVersion;
			Details.HDD = session.Config.HDD;
			Details.Processor = session.Config.Processor;
			Details.Memory = session.Config.Memory;
			Details.IP = session.Config.IP;

			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: HostName = \"{0}\"", Details.HostName);
			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: Identifier = \"{0}\"", Details.Identifier);
			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: OSVersion = \"{0}\"", Details.OSVersion);
			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: HDD = \"{0}\"", Details.HDD);
			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: Processor = \"{0}\"", Details.Processor);
			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: Memory = \"{0}\"", Details.Memory);
			Gardalia.Mac.Logging.LogVerbose("ComputerDetails: IP = \"{0}\"", Details.IP);

			return Details;
		}

		public static int VerifyAccount(string username, string password, out AccountStatus accountStatus, out AccountType accountType)
		{
			// This and the forwarders below require _welcome, which is set only when
			// MainAsyncStart chose the welcome path; otherwise they throw NullReferenceException.
			return (int)_welcome.VerifyAccount(username, password, out accountStatus, out accountType);
		}

		public static int VerifyAccount(string username, string password)
		{
			return (int)_welcome.VerifyAccount(username, password);
		}

        public static string VerifyAccountUpgradeURL()
        {
            return _welcome.VerifyAccountUpgradeURL();
        }

        public static string GetWelcomeWebPortalURL()
        {
            return _welcome.GetWebPortalURL();
        }

		public static Gardalia.Objects.ClientIdentResponse GetClientIdent(string machineName, Gardalia.Objects.Client client)
		{
			return _welcome.GetClientIdent(machineName, client);		  
		}

		public static void SetCacheLocation(string location)
		{
			_welcome.SetCacheLocation(location);
		}

		public static void SetCacheSettings(int cacheOption)
		{
			_welcome.SetCacheSettings(cacheOption);
		}

		public static void welcome_SetBriefcaseRootId(string rootid)
		{
			// Without a session the root id is dropped here; welcome_OnStartPreSync sets it again
			// once its session exists.
			if (_session != null) _session.MetadataHandler.SetBriefcaseRootId(rootid);
		}

		/// <summary>
		/// When no session exists yet, a bare session, which only supports metadata queries,
		/// answers and is stopped again, so the pre-sync builds a full session and can open the
		/// log.
		/// </summary>
		public static int welcome_GetTeamFolderCount()
		{
			if (_session != null)
				return _session.MetadataHandler.GetTeamFolderCount();
			// Stopped in the finally block, so it is released even when the query throws.
			UserSession session = new UserSession(new MacFactory());
			try
			{
				return session.MetadataHandler.GetTeamFolderCount();
			}
			finally
			{
				session.Stop(false);
			}
		}

		/// <summary>
		/// Creates and wires a session if none exists but does not start it, then runs the
		/// pre-sync. Afterwards it moves the sync handler's requeued items into _requeuedItems for
		/// the next StartUserSession. Failures are reported to the host as ePreSyncFailed and never
		/// rethrown.
		/// </summary>
		public static void welcome_OnStartPreSync(string RootId)
		{
			Gardalia.Mac.Logging.LogVerbose("Startup:welcome_OnStartPreSync: begin...");
			try
			{
				try
				{
					if (_session == null)
					{
						// This wiring matches StartUserSession except for the database checks and
						// Start.
						Configuration config = new Configuration();
						short major, minor, revision, build;
						GetMacClientVersion(out major, out minor, out build, out revision);
                        long commsversion = Gardalia.Objects.LoginDetails.PackVersion(major, minor, revision, build);
						
                        Gardalia.Interfaces.IFactory factory = new MacFactory();
						Gardalia.Mac.MacDebug.DebugAssert(_session == null, "_session must be null");
						_session = new UserSession(config.Username, factory, commsversion);
						_session.Setup(new FilesystemTools(_session), new Filesystem(_session), new UIHandler(_session), new MacTaskTrayIcon());
						_session.OnRestartIntegrity += delegate(bool b) { RestartIntegrity(); };
						_session.OnRestartUpdate += delegate(bool b) { RestartUpdate(); };
						_session.OnRestartWelcome += delegate(bool b) { RestartWelcome(); };
						
						_session.OnGetCPUInformation += CPUInformation;
						_session.OnGetBrowserInformation += GetBrowserInformation;
						_session.OnExit += delegate(bool b) { Application.Exit(); };
                        _session.OnGetExecutablePath += delegate() { return Application.ExecutablePath; };
                        _session.OnGetMacOSXVersion += MacOSXVersion;
                        _session.OnGetFreeDiskSpace += FreeDiskSpace;
                        _session.OnGetBrandingPath += delegate() { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Library/Application Support/Gardalia"; };
                        _session.OnGetDefaultBrandImage += _session_OnGetDefaultBrandImage;
                        _session.OnGetIdleTime += delegate() { return Gardalia.Mac.Facade.GetSystemIdleTime();};
                        _session.OnGetComputerDetails += GetComputerDetails;
					}
				}
				catch
				{
					// DeleteCacheFolder on failure
					if (_welcome != null)
						_welcome.DeleteCacheFolder();
					// Rethrown to the outer catch, which reports ePreSyncFailed to the host.
					throw;
				}

                // The root id must be set before the startup value is written and before the
                // pre-sync starts.
                _session.MetadataHandler.SetBriefcaseRootId(RootId);
				_session.Config.SetStartupValue();
				_session.StartPreSync(new MacPreSyncPanel());

				object[] objArray = _session.SynchronisationHandler.MoveRequeuedItems();
				List<Gardalia.Synchronisation.SyncObject> items = new List<Gardalia.Synchronisation.SyncObject>();
				// An element that is not a SyncObject is stored as null, because of the "as" cast.
				for (int i = 0; i < objArray.Length; ++i)
					items.Add(objArray[i] as Gardalia.Synchronisation.SyncObject);

				_requeuedItems = items.ToArray();

			}
			catch (Gardalia.Exceptions.PreSyncNotCompleteException pe) 
			{
				// Both catches send the same ePreSyncFailed message; only the log text differs.
				Gardalia.Mac.Logging.LogNormal("PreSyncNotCompleteException {0}", pe.ToString());
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.ePreSyncFailed, 0);
				Gardalia.Mac.ResponseHandler.ResponseExecute();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
			}
			catch (Exception e)
			{
				Gardalia.Mac.Logging.LogNormal("PreSyncException {0}", e.ToString());
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.ePreSyncFailed, 0);
				Gardalia.Mac.ResponseHandler.ResponseExecute();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
			}
			Gardalia.Mac.Logging.LogVerbose("Startup:welcome_OnStartPreSync: done");            
        }

        /// <summary>
        /// Clearing _session lets a later start pass the null assertion.
        /// </summary>
        public static void Stop()
        {
            Gardalia.Mac.Logging.LogNormal("Stopping user session");
            if (_session != null)
            {
                _session.Stop(false);
                _session = null;
            }
        }

        /// <summary>
        /// These three methods only record the flag; they do not stop or restart anything
        /// themselves.
        /// </summary>
        public static void RestartWelcome()
        {
            _restartflag = RestartFlags.Welcome;
        }

        public static void RestartIntegrity()
        {
            _restartflag = RestartFlags.Integrity;
        }

       
        public static void RestartUpdate()
        {
            _restartflag = RestartFlags.Update;
        }

        public class MacTaskTrayIcon : Gardalia.Interfaces.ITaskTrayIcon, Gardalia.Interfaces.IRunnable
        {
            #region ITaskTrayIcon Members

            public bool Running { get { return false; } }

            public event Action<bool> OnComplete;
            public void Start()
            {
            }

            public void Stop()
            {
            }

            public void SetCurrentUpload(Gardalia.Interfaces.IDataTransferObject obj)
            {
            }

            public void SetCurrentDownload(Gardalia.Interfaces.IDataTransferObject obj)
            {
            }

            public void SetCurrentBackupUpload(Gardalia.Interfaces.IDataTransferObject obj)
            {
            }

            public void ShowNotification(string msg, ToolTipIcon tipIcon)
            {
                Gardalia.Mac.Facade.ShowNotification(msg, (int)tipIcon);
            }

            /// <summary>
            /// The onclick callback is ignored; only the message and icon are shown.
            /// </summary>
            public void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick)
            {
                ShowNotification(msg, tipIcon);
            }

            #endregion
        }

        /// <summary>
        /// Meant to be called by an outside timer. It does nothing before MainAsyncStart has
        /// created the monitor.
        /// </summary>
        public static void StatusMonitorTimerUpdate()
        {
            if (_statusMonitor == null)
                return;

            _statusMonitor._timer_Tick();
        }

        private static void GetMacClientVersion(out short major, out short minor, out short revision, out short build)
        {
            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetMacVersionMicrosoftStyle, 0);
            string str = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
            Gardalia.Mac.Logging.LogNormal("GetMacClientVersion {0}", str);

            string[] ver = str.Split('.');
            if (ver.Length != 4)
            {
                major = 0;
                minor = 0;
                revision = 0;
                build = 0;
            }
            else
            {
                major = Int16.Parse(ver[0]);
                minor = Int16.Parse(ver[1]);
                revision = Int16.Parse(ver[2]);
                build = Int16.Parse(ver[3]);
            }
        }
    }
}
