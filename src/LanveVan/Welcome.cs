/*
 * Drives a first-run setup flow for a sync client. It owns a socket client set up for encrypted
 * transfers, verifies credentials against the server, and writes the returned account settings
 * into a per-user configuration. It also stores a brand logo and sets the dialog flags that decide
 * whether options, pre-sync, an integrity check or a client-ident prompt are shown. Subclasses
 * supply storage, paths, proxy values and the dialog itself. dialog_OnVerifyAccount has to succeed
 * first, because it fills RootId, the cache name and the credentials that the authentication
 * callback hands to the client. dialog_OnComplete ends the flow by closing the client and then
 * raising either OnQuit or the root-id event.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Xml;
using Gardalia.SocketClient;
using Gardalia.Objects;
using LanveVan.Tools;
using Gardalia.Exceptions;
using LanveVan;
using File = System.IO.File;

namespace Gardalia
{
	public delegate void StartPreSyncDelegate(string rootid);
	public delegate void QuitDelegate();
	public delegate int GetTeamFolderCountDelegate();

	public abstract class Welcome
	{
		#region Events

		public event StartPreSyncDelegate OnStartPreSync;
		public event QuitDelegate OnQuit;
		public event Action<string> OnSetBriefcaseRootId;
		public event GetTeamFolderCountDelegate OnGetTeamFolderCount;

		#endregion

		#region Properties

		/// <summary>
		/// Becomes true when a cache folder exists for an account with no sync history, or when an
		/// OnSetBriefcaseRootId handler throws.
		/// </summary>
		public bool Integrity { get { return _integrity; } }

		/// <summary>
		/// Set only by dialog_OnComplete and cleared by Error and PresyncError.
		/// </summary>
		public bool CanStart { get { return _canstart; } }

		public bool Success { get { return _success; } }

		private string _rootId;

		/// <summary>
		/// Stays null until a verification succeeds, so OnStartPreSync and OnSetBriefcaseRootId
		/// receive null if they are raised before that.
		/// </summary>
		public string RootId
		{
			get { return _rootId; }
			private set { _rootId = value; }
		}

		public abstract int TeamFolderCount { get; set; }

		#endregion

		#region Abstract Properties

		public abstract string CacheFolder { get; }
		public abstract bool Dialog_NoPreSync { get; set; }
		public abstract bool Dialog_IntegrityCheckRequired { get; set; }
		public abstract bool Dialog_NeedsClientIdent { get; set; }
		public abstract bool Dialog_ShowOptions { get; set; }
		public abstract string Dialog_DriveLetter { set; }
		public abstract Gardalia.SocketClient.ProxyType ProxyType { get; set; }
		public abstract string ProxyPassword { get; set; }
		public abstract int ProxyPort { get; set; }
		public abstract string ProxyAddress { get; set; }
		public abstract string ProxyUsername { get; set; }
		public abstract string LastUsedUserName { get; set; }

		#endregion

		#region Private Variables

		protected string _username = string.Empty;
		/// <summary>
		/// Handed to the socket client through the authentication callback, together with
		/// _username.
		/// </summary>
		private string _password = string.Empty;
		private SocketClient.SocketClient _client = null;
		private Account _account = null;
		private string _driveletter;
		private bool _success = true;
		private bool _canstart = false;

		protected bool _integrity = false;

		#endregion

		#region Constructor

		/// <summary>
		/// The authentication handlers are attached here, so any authentication the client requests
		/// uses whatever _username and _password hold at that moment, which is empty strings before
		/// verification.
		/// </summary>
		public Welcome (string serverAddress)
		{
			_client = new SocketClient.SocketClient(serverAddress, null, true, true);
			_client.EncryptTransfers = true;
			_client.ConnectTimeouts = 10000;
			_client.DisableOfflineMonitor = true;
			_client.Encryption = new Objects.Security.Encryption();
			_client.OnAuthenticationRequired += new SocketClient.AuthenticationRequiredEvent(client_OnAuthenticationRequired);
			_client.OnAuthenticationFail += new SocketClient.AuthenticationFailEvent(client_OnAuthenticationFail);
			_client.ForceNoIdentChecking = true;
		}

		/// <summary>
		/// Only releases the reference; the client is closed in dialog_OnComplete.
		/// </summary>
		~Welcome()
		{
			_client = null;
		}

		#endregion

		#region Methods
		public abstract void Run(bool skiptopresync);
		public void WaitForShow()
		{
			Dialog_WaitForShow();
		}
		public void Error()
		{
			Dialog_ShowError(false);
			_canstart = false;
		}

		/// <summary>
		/// Same as Error except that it passes true, so the subclass can show the pre-sync form of
		/// the error.
		/// </summary>
		public void PresyncError()
		{
			Dialog_ShowError(true);
			_canstart = false;
		}

		protected abstract Interfaces.IBackupSetProxy _dialog_OnGetBackupProxy();

		/// <summary>
		/// The target is CacheFolder\.LD\CacheName, or CacheFolder itself when CacheName is empty,
		/// in which case the whole cache folder is removed recursively; for example, "C:\Cache"
		/// with "abc" deletes "C:\Cache\.LD\abc". Any failure is swallowed.
		/// </summary>
		public void DeleteCacheFolder()
		{
			try
			{
				Interfaces.IConfiguration config = GetConfiguration(_username);
				string fullcachelocation = (config.CacheName != string.Empty ? Path.Combine(config.CacheFolder, Path.Combine(".LD", config.CacheName)) : config.CacheFolder);
				if (Directory.Exists(fullcachelocation)) Directory.Delete(fullcachelocation, true);
			}
			catch { }
		}

		/// <summary>
		/// The argument is ignored, and TeamFolderCount changes only when a handler is attached.
		/// </summary>
		internal void _dialog_OnGetTeamFolderCount(object obj)
		{
			if (OnGetTeamFolderCount != null) TeamFolderCount = OnGetTeamFolderCount();
		}

		/// <summary>
		/// Uses the configuration without a username, unlike the per-user calls elsewhere in this
		/// class.
		/// </summary>
		public void dialog_OnEnableGardalia(bool obj)
		{
			Interfaces.IConfiguration config = GetConfiguration();
			config.EnableBriefcase = obj;
		}

		/// <summary>
		/// Returns ConnectionError, InvalidAccount, Failed or Verified. The out values are null
		/// unless the result is Verified or the server flags the account Invalid, in which case
		/// account is filled.
		/// </summary>
		public Objects.VerifyResult dialog_OnVerifyAccount(string username, string password, out Objects.Account account, out AccountSettings settings)
		{
			account = null;
			settings = null;
			_account = null;
			_username = username;
			_password = password;

			// check client ident is still valid
			Interfaces.IConfiguration config = GetConfiguration(username);

			// An empty stored ident is sent as null.
			VerifyObject verifyObject = new VerifyObject(username, password, (config.ClientIdent != "" ? config.ClientIdent : null));
			//do 3 tries, quick little workaround for windows 7's connect -> check for access -> connect procedure when opening ports in firewall.
			for (int i = 0; i < 3; i++)
			{
				try
				{
					// A WaitOne timeout after 15000 ms is not checked; only the object's Error
					// flag decides whether to retry. Exceptions move straight to the next of the
					// three attempts.
					_client.Send(verifyObject);
					verifyObject.Event.WaitOne(15000, false);
				}
				catch (OfflineException) { continue; }
				catch (Exception ex)
				{
					EventLog.WriteEntry("An error occurred while connecting to the servers:\r\n\r\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
					continue;
				}

				if (!verifyObject.Error) { break; }
			}
			// The order matters: a connection error wins over every other outcome, and an Invalid
			// flag returns the account even though the account is not accepted.
			if (verifyObject.Error)
				return Objects.VerifyResult.ConnectionError;
			else if (verifyObject.Invalid)
			{
				account = verifyObject.Account;
				_account = account;
				return Objects.VerifyResult.InvalidAccount;
			}
			else if (!verifyObject.Verified)
				return Objects.VerifyResult.Failed;
			else if (verifyObject.Account == null || verifyObject.Account.Status != AccountStatus.Active)
				return Objects.VerifyResult.InvalidAccount;
			else if (verifyObject.Verified)
			{
				string driveletter = GetDriveLetter("L:");

				settings = verifyObject.Settings;
				account = verifyObject.Account;
				_account = account;
				// The server's username and password replace the typed ones, so later
				// authentication and per-user configuration lookups use the server values.
				_username = account.Username;
				_password = account.Password;
				RootId = verifyObject.RootId;

				Gardalia.Mac.Logging.LogVerbose("LanveVan.Welcome calling UpdateRegistryUsernameByAccountId");
				UpdateRegistryUserNamesByAccountId(account.Id, account.Username);
				// Options are shown only for a user with no stored key; this can still be forced
				// on later when the cache directory is missing.
				Dialog_ShowOptions = !UserKeyExists(account.Username);

				LastUsedUserName = account.Username;

				// Reloaded under the server's username, which may differ from the username the
				// user typed.
				config = GetConfiguration(account.Username);


				config.AccountId = account.Id;
				config.FirstName = account.FirstName;
				config.LastName = account.LastName;
				// Stores the password argument, not the account's password that was assigned to
				// _password.
				config.Password = password;

				config.AllowBackup = settings.BackupEnabled;
				config.AllowBriefcase = settings.GardaliaEnabled;
				config.AllowSharing = settings.SharingEnabled;
				config.BaseDomain = (settings.Domain.Length > 0 ? settings.Domain : "storage.example");
				config.BaseDomain = (settings.Domain.Length > 0 ? settings.Domain : "storage.example");
				config.SupportEmail = (settings.SupportEmail.Length > 0 ? settings.SupportEmail : "support@storage.example");
				// A brand id of 0 falls back to 1, and this value also names the logo file.
				config.BrandID = (account.BrandId != 0 ? account.BrandId : 1);
				config.ShowTeamFolders = (account.Type == AccountType.BusinessUser && settings.TeamFoldersEnabled);
				config.AccountType = account.Type;
// Drive letter, zero throttling and the backup default are written only on the first setup for
// this user.
if(Dialog_ShowOptions)
				{
					config.DriveLetter = driveletter;
					config.ThrottleBytesDown = 0;
					config.ThrottleBytesUp = 0;
					config.EnableBackup = settings.BackupEnabled;
				}
				
				string imagepath = GetBrandingPath();

				if (!Directory.Exists(imagepath)) Directory.CreateDirectory(imagepath);

				// For example, BrandID 1 gives "logo-1.bmp" in the branding folder.
				string imageout = Path.Combine(imagepath, "logo-" + config.BrandID + ".bmp");

				Gardalia.Mac.Logging.LogDetail(string.Concat("Thumbnail Length is ", verifyObject.Image.Thumbnail.Length, ", BrandId is ", verifyObject.Image.DataId));

				// Uses a bundled image when the server sent no thumbnail or its DataId does not
				// match the account's brand.
				if (verifyObject.Image.Thumbnail.Length == 0 || verifyObject.Image.DataId != account.BrandId)
				{
					if (File.Exists(imageout)) File.Delete(imageout);

					using (FileStream fstream = new FileStream(imageout, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
					{
						// Only brands 2 and 15 have their own bundled image, so any other id, for
						// example 7, uses image 1.
						int imageId = account.BrandId == 2 ? 2 : account.BrandId == 15 ? 15 : 1;
						byte[] buffer = new byte[0];
						using (Stream s = GetDefaultBrandImage(imageId))
						{
							buffer = new byte[s.Length];
							s.Read(buffer, 0, buffer.Length);

							fstream.Write(buffer, 0, buffer.Length);

							s.Close();
						}

						fstream.Flush();
						fstream.Close();
					}
				}
				else
				{
					Gardalia.Mac.Logging.LogDetail("Writing thumbnail to " + imageout);
					using (FileStream fstream = new FileStream(imageout, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
					{
						fstream.Write(verifyObject.Image.Thumbnail, 0, verifyObject.Image.Thumbnail.Length);
						fstream.Flush();
						fstream.Close();
					}
				}

				// With neither team folders nor the briefcase enabled there is nothing to
				// pre-sync.
				if (!settings.TeamFoldersEnabled && !settings.GardaliaEnabled) Dialog_NoPreSync = true;

				if (string.IsNullOrEmpty(config.CacheFolder)) config.CacheFolder = CacheFolder;
				// The cache lives at CacheFolder\.LD\CacheName, and the name comes from the
				// server's DBId and the account id.
				config.CacheName = GetCachePath(verifyObject.Server.DBId, account.Id);

				// A missing cache directory forces options on, even for a returning user.
				if (!Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(".LD", config.CacheName)))) Dialog_ShowOptions = true;

				//Integrity Checks
				if ((config.LastDownSync.Length == 0 && config.PreSyncTime.Length == 0) &&
					Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(".LD", config.CacheName))))
				{
					//brand new account but LD cache folder exists
					//Unknown cache name, assume integrity check required
					_integrity = true;
					// The same condition and flags are re-applied in
					// _dialog_OnSetGardaliaCacheLocation when the user picks another folder.
					Dialog_IntegrityCheckRequired = true;
					Dialog_NoPreSync = true;
				}
				else if (config.LastDownSync.Length != 0 && Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(".LD", config.CacheName)))) Dialog_NoPreSync = true;

				// Pre-sync is skipped without an integrity check when the account has synced
				// before and its cache is present.
				_driveletter = driveletter;
				
				Console.WriteLine("Current client Ident is {0}, verifyObject.ClientIdentValid is {1}" , config.ClientIdent, verifyObject.ClientIdentValid);
				
				//must always run these 2 lines, this sets whether we show or hide client ident/machine name box
				Dialog_NeedsClientIdent = (config.ClientIdent == string.Empty || !verifyObject.ClientIdentValid);
				
				Dialog_DriveLetter = driveletter;
				
				return Objects.VerifyResult.Verified;
			}
			else return Objects.VerifyResult.Failed;
		}

		public Objects.ClientIdentResponse dialog_OnSetupClientIdent(string machinename, Objects.Client takeoverident)
		{
			Interfaces.IConfiguration config = GetConfiguration();

			// Passes the machine's ComputerIdentifier and an optional client to take over, and
			// uses the same three-attempt retry as verification.
			ClientIdentObject clientIdent = new ClientIdentObject(machinename, config.ComputerIdentifier, takeoverident);
			//do 3 tries, quick little workaround for windows 7's connect -> check for access -> connect->verify procedure when opening ports in firewall.
			for (int i = 0; i < 3; i++)
			{
				try
				{
					_client.Send(clientIdent);
					clientIdent.Event.WaitOne(15000, false);
				}
				catch (OfflineException) { continue; }
				catch (Exception ex)
				{
					EventLog.WriteEntry("An error occurred while connecting to the servers:\r\n\r\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
					continue;
				}

				if (!clientIdent.Error) { break; }
			}
			// Failed after the retries, or TooManyClients with the existing clients so the caller
			// can offer one to take over. Otherwise the new ident is saved to the configuration
			// without a username.
			if (clientIdent.Error) return new Gardalia.Objects.ClientIdentResponse(Gardalia.Objects.ClientIdentResult.Failed);
			else if (clientIdent.TooManyClients)
			{
				return new Gardalia.Objects.ClientIdentResponse(Gardalia.Objects.ClientIdentResult.TooManyClients, clientIdent.ExistingClients);
			}
			else
			{
				config.ClientIdent = clientIdent.Client.UniqueId;
				return new Gardalia.Objects.ClientIdentResponse(Gardalia.Objects.ClientIdentResult.Success);
			}
		}

		private void client_OnAuthenticationRequired(out LoginDetails logindetails)
		{
			logindetails = new LoginDetails(_username, _password);
		}

		private void client_OnAuthenticationFail(Communications.Message msg)
		{
			Dialog_ShowError(false);
		}

		/// <summary>
		/// A throwing handler is taken to mean the data needs an integrity check, and the exception
		/// goes no further.
		/// </summary>
		public void SetBriefcaseRootId()
		{
			try
			{
				if (OnSetBriefcaseRootId != null) OnSetBriefcaseRootId(this.RootId);
			}
			catch { _integrity = true; }
		}

		/// <summary>
		/// The client is closed whatever the choice. Only on start is first run cleared, the
		/// shortcut created and the root id raised to listeners.
		/// </summary>
		public void dialog_OnComplete(bool canstart)
		{
			_canstart = canstart;
			_client.Close();

			if (!canstart)
			{
				if (OnQuit != null) OnQuit();
			}
			else
			{
				Interfaces.IConfiguration config = GetConfiguration();
				config.FirstRun = false;
				config.CreateVistaShortcut();

				SetBriefcaseRootId();
			}
		}

		/// <summary>
		/// StoreSmallLocal keeps files online but sets a lower limit of 1024 * 5 = 5120. Values
		/// outside the three cases leave the configuration unchanged.
		/// </summary>
		protected void _dialog_OnSetGardaliaOptions(CacheOption option)
		{
			Interfaces.IConfiguration config = GetConfiguration(_username);
			switch (option)
			{
				case CacheOption.StoreLocal:
					config.StoreLocally = true;
					config.LocalLowerLimit = 0L;
					config.LocalUpperLimit = 0L;
					break;
				case CacheOption.StoreOnline:
					config.StoreLocally = false;
					config.LocalLowerLimit = 0L;
					config.LocalUpperLimit = 0L;
					break;
				case CacheOption.StoreSmallLocal:
					config.StoreLocally = false;
					config.LocalLowerLimit = 1024L * 5L;
					config.LocalUpperLimit = 0L;
					break;
			}
		}

		protected void dialog_OnStartPreSync()
		{
			if (OnStartPreSync != null) OnStartPreSync(RootId);
		}

		private void _client_OnEnteringOfflineMode()
		{
			Dialog_ShowError(false);
		}

		/// <summary>
		/// Only sets the integrity flags and never clears them, so a flag raised for an earlier
		/// location stays set.
		/// </summary>
		protected void _dialog_OnSetGardaliaCacheLocation(string location)
		{
			Interfaces.IConfiguration config = GetConfiguration(_username);
			config.CacheFolder = location;

			if ((config.LastDownSync.Length == 0 && config.PreSyncTime.Length == 0) && Directory.Exists(Path.Combine(config.CacheFolder, Path.Combine(".LD", config.CacheName))))
			{
				_integrity = true;
				Dialog_IntegrityCheckRequired = true;
				Dialog_NoPreSync = true;
			}
		}

		#endregion
		public abstract string GetDriveLetter(string drive);

		/// <summary>
		/// DIRECT clears the stored address, credentials and port. The client receives those
		/// details only for non-direct types and is refreshed so a live connection picks up the
		/// change.
		/// </summary>
		protected void _dialog_OnSetupProxySettings(Interfaces.IProxySettings settings)
		{
			if (settings.ProxyType == ProxyType.DIRECT)
			{
				ProxyAddress = "";
				ProxyPassword = "";
				ProxyPort = 0;
				ProxyType = settings.ProxyType;
				ProxyUsername = "";
			}
			else
			{
				ProxyAddress = settings.ProxyServer;
				ProxyPassword = settings.Password;
				ProxyPort = settings.ProxyPort;
				ProxyType = settings.ProxyType;
				ProxyUsername = settings.Username;
			}

			// Reads back the subclass's stored type, so the client gets whatever that property
			// returns after the assignments above.
			_client.ProxyType = ProxyType;
			if (ProxyType != ProxyType.DIRECT)
			{
				_client.ProxyPassword = this.ProxyPassword;
				_client.ProxyPort = this.ProxyPort;
				_client.ProxyServer = this.ProxyAddress;
				_client.ProxyUsername = this.ProxyUsername;
			}

			_client.RefreshClient();													//update client in case client has already connected ...
		}

		/// <summary>
		/// Copies the stored proxy values into the caller's settings object, the reverse of
		/// _dialog_OnSetupProxySettings.
		/// </summary>
		protected void _dialog_OnGetProxySettings(Interfaces.IProxySettings settings)
		{
			settings.ProxyType = this.ProxyType;
			settings.Password = ProxyPassword;
			settings.ProxyPort = this.ProxyPort;
			settings.ProxyServer = this.ProxyAddress;
			settings.Username = this.ProxyUsername;
		}

		public abstract string GetBrandingPath();
		public abstract Stream GetDefaultBrandImage(int brandid);
		/// <summary>
		/// The result becomes the CacheName, the folder under CacheFolder\.LD.
		/// </summary>
		public abstract string GetCachePath(string serverid, int accountid);
		public abstract void CreateVistaShortcut(string DriveLetter);
		public abstract void SetStartupValue();
		public abstract bool UserKeyExists(string username);

		#region Configuration Access Methods
		public abstract Interfaces.IConfiguration GetConfiguration();
		public abstract Interfaces.IConfiguration GetConfiguration(string username);
		public abstract void Dialog_ShowError(bool presync);
		public abstract void Dialog_WaitForShow();
		/// <summary>
		/// Called during verification before the options decision, with the server's account id and
		/// username.
		/// </summary>
		protected abstract void UpdateRegistryUserNamesByAccountId(int accountid, string username);
		#endregion

	}
}
