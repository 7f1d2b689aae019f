/*
 * Adapts the shared welcome flow to this platform. Proxy and last-user settings are forwarded to
 * static Configuration members, and the dialog flags are plain backing fields. Questions for the
 * host, such as whether a user key exists or where resources live, go through ResponseHandler in a
 * start, set-arguments, execute, completed sequence. VerifyAccount stores the verified account and
 * its settings in instance fields, and the URL builders read those fields, so they depend on an
 * earlier verification. Several base hooks are empty or return empty values here.
 */
using System;
using System.IO;
using Gardalia.Objects;
using Gardalia.Interfaces;
using System.Runtime.CompilerServices;
using Gardalia;
using Gardalia.Mac;

namespace LanveVan
{
	public class Welcome : Gardalia.Welcome
	{
		#region Class Members
		/// <summary>
		/// Set by both VerifyAccount overloads through out arguments. It stays null until a
		/// verification has run, and the URL methods branch on it.
		/// </summary>
		Gardalia.Objects.Account verifiedAccount=null;
		/// <summary>
		/// Supplies the domain for the URL builders; when it is null they fall back to a default
		/// domain.
		/// </summary>
		Gardalia.Objects.AccountSettings accountSettings=null;
		bool _DialogIntegrityCheckRequired=false;
		bool _DialogNoPreSync=false;
		bool _DialogShowOptions=false;
		bool _DialogNeedsClientIdent=false;
		int _TeamFolderCount = 0;
		#endregion
		#region Constructors
		/// <summary>
		/// The base receives the server address from static configuration at construction time.
		/// </summary>
		public Welcome():base(Configuration.StaticServerAddress) {}
		#endregion
		#region Static Base Implementations
		/// <summary>
		/// These overrides read and write static Configuration members, so a change made through
		/// one instance is seen by every other instance.
		/// </summary>
		public override Gardalia.SocketClient.ProxyType ProxyType
		{
			get{ return Configuration.StaticProxyType; }
			set{ Configuration.StaticProxyType=value; }
		}
		
		public override String ProxyPassword
		{
			get{ return Configuration.StaticProxyPassword; }
			set{ Configuration.StaticProxyPassword=value; }
		}
		
		public override int ProxyPort
		{
			get{ return Configuration.StaticProxyPort; }
			set{ Configuration.StaticProxyPort=value; }
		}
		
		public override String ProxyAddress
		{
			get{ return Configuration.StaticProxyAddress; }
			set{ Configuration.StaticProxyAddress=value; }
		}
		
		public override String ProxyUsername
		{
			get{ return Configuration.StaticProxyUsername; }
			set{ Configuration.StaticProxyUsername=value; }
		}
		
		public override String LastUsedUserName
		{
			get{ return Configuration.LastUsedUserName; }
			set{ Configuration.LastUsedUserName=value; }
		}
		#endregion
		#region Abstract Base Implementations
		/// <summary>
		/// Returns an empty string here, not a folder path.
		/// </summary>
		public override String CacheFolder
		{
			get { return ""; }
		}

		/// <summary>
		/// The setter discards its value, and the property has no getter.
		/// </summary>
		public override string Dialog_DriveLetter
		{
			set
			{ }
		}

		public override bool Dialog_IntegrityCheckRequired
		{
			get { return (_DialogIntegrityCheckRequired); }
			set { _DialogIntegrityCheckRequired=value; }
		}

		public override bool Dialog_NoPreSync
		{
			get { return (_DialogNoPreSync); }
			set { _DialogNoPreSync=value; }
		}

		public override bool Dialog_ShowOptions
		{
			get { return (_DialogShowOptions); }
			set { _DialogShowOptions=value; }
		}

		public override bool Dialog_NeedsClientIdent
		{
			get { return (_DialogNeedsClientIdent); }
			set { _DialogNeedsClientIdent=value; }
		}

		public override int TeamFolderCount
		{
			get { return (_TeamFolderCount); }
			set { _TeamFolderCount=value; }
		}
		#endregion
		#region NEW FUNCTIONS
		/// <summary>
		/// Verifies the credentials and keeps the account and settings for the URL methods. When
		/// verification produced no account, it reports Unknown status and type.
		/// </summary>
		public Gardalia.Objects.VerifyResult VerifyAccount(string username,string password,out AccountStatus accountStatus,out AccountType accountType)
        {
			Gardalia.Objects.VerifyResult result = dialog_OnVerifyAccount(username, password, out verifiedAccount, out accountSettings);
			accountStatus = (verifiedAccount == null ? AccountStatus.Unknown : verifiedAccount.Status);
			accountType = (verifiedAccount == null ? AccountType.Unknown : verifiedAccount.Type);

			return result;
        }
        
		/// <summary>
		/// Runs the same verification without the status outputs, and still overwrites the stored
		/// account and settings.
		/// </summary>
		public Gardalia.Objects.VerifyResult VerifyAccount(string username,string password)
        {
      		return dialog_OnVerifyAccount(username, password, out verifiedAccount, out accountSettings);
        }
                
        /// <summary>
        /// Reads verifiedAccount without a null check, so it needs an earlier verification that
        /// produced an account. Settings are optional and fall back to the default domain.
        /// </summary>
        public string MaintenanceURL()
        {
        	return string.Format("http://{0}.{1}/alogin/{2}", verifiedAccount.SubDomain, (accountSettings!=null ? accountSettings.Domain : "gardalia.example"), verifiedAccount.AutoLogin);
        }
        
        /// <summary>
        /// Picks one of three targets: the signup site when no account is stored, a fixed files
        /// host for Sharing accounts, and otherwise the account's own subdomain with the clientfail
        /// path.
        /// </summary>
        public string VerifyAccountUpgradeURL()
        {
        	string result="";
        	if(verifiedAccount==null)
        		result="https://signup.gardalia.example";
        	else if(verifiedAccount.Type==AccountType.Sharing)
        		result=string.Format("http://files.gardalia.example/alogin/{0}/clientfail/", verifiedAccount.AutoLogin);
        	else
        		result=string.Format("http://{0}.{1}/alogin/{2}/clientfail/", verifiedAccount.SubDomain, (accountSettings!=null ? accountSettings.Domain : "gardalia.example"), verifiedAccount.AutoLogin);
        	return result;
        }
        
        public string GetSettingsURL()
        {
        	// Returns an empty string when there is no account or when its subdomain or auto-login
        	// value is empty. Unlike the other builders, it also falls back to the default domain
        	// when the stored domain is an empty string.
        	if (verifiedAccount == null || string.IsNullOrEmpty(verifiedAccount.SubDomain) || string.IsNullOrEmpty(verifiedAccount.AutoLogin)) return "";
        	return string.Format("http://{0}.{1}/alogin/{2}/settings/", verifiedAccount.SubDomain, (accountSettings!=null && !string.IsNullOrEmpty(accountSettings.Domain) ? accountSettings.Domain : "gardalia.example"), verifiedAccount.AutoLogin);
        }

        /// <summary>
        /// With no verified account this reads accountSettings.Domain, falling back to the default
        /// domain when no settings exist; otherwise the domain comes from a fresh configuration.
        /// </summary>
        public string GetWebPortalURL()
        {
            if (verifiedAccount == null)
                return string.Format("http://www.{0}/", (accountSettings!=null ? accountSettings.Domain : "gardalia.example"));
			else
			{
                Gardalia.Interfaces.IConfiguration config = this.GetConfiguration();
                return string.Format("http://{0}.{1}/", verifiedAccount.SubDomain, config.BaseDomain);
            }
        }
        
		/// <summary>
		/// Forwards the machine name and the takeover client to the base identity setup and returns
		/// its response unchanged.
		/// </summary>
		public Gardalia.Objects.ClientIdentResponse GetClientIdent(string machineName,Gardalia.Objects.Client TakeOverIdent)
        {
        	return dialog_OnSetupClientIdent(machineName, TakeOverIdent);
        }
        
		public void SetCacheLocation(string location)
        {
        	_dialog_OnSetGardaliaCacheLocation(location);
        }
        
        /// <summary>
        /// The int is cast to CacheOption with no range check, so any value reaches the base
        /// handler.
        /// </summary>
        public void SetCacheSettings(int cacheOption)
        {
        	_dialog_OnSetGardaliaOptions((CacheOption)cacheOption);
        }
		#endregion		
		#region ABSTRACT METHODS

		/// <summary>
		/// Asks the host through a ResponseHandler exchange. ResponseExecuteCompleted closes the
		/// exchange after the int is read, and only a reply of 1 counts as true.
		/// </summary>
		public override bool UserKeyExists(string username)
		{
			ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eUserKeyExists, 0);
			ResponseHandler.ResponseSetArgument("Username", username);
			int _ExecuteResult = ResponseHandler.ResponseExecuteInt();
			ResponseHandler.ResponseExecuteCompleted();
			
			return _ExecuteResult == 1;
		}
		
		/// <summary>
		/// Each call builds a new Configuration, so callers never share an instance through this
		/// method.
		/// </summary>
		public override Gardalia.Interfaces.IConfiguration GetConfiguration ()
		{
			return new Configuration();
		}

		public override Gardalia.Interfaces.IConfiguration GetConfiguration (string username)
		{
			return new Configuration(username);
		}

		/// <summary>
		/// Appends the account id padded to six digits: server "srv" with account 42 gives
		/// "srv000042". Ids above 999999 keep all their digits.
		/// </summary>
		public override string GetCachePath (string serverid, int accountid)
		{
			return string.Format("{0}{1:000000}", serverid, accountid);
		}

		public override string GetDriveLetter (string drive)
		{
			return string.Empty;
		}

		/// <summary>
		/// This override and the next few are no-ops here, and the backup proxy hook returns null.
		/// </summary>
		public override void SetStartupValue()
		{
		}

		public override void CreateVistaShortcut(String DriveLetter)
		{
		}
		
		protected override Gardalia.Interfaces.IBackupSetProxy _dialog_OnGetBackupProxy ()
		{
			return null;
		}

		public override void Dialog_ShowError(bool presync)
		{
		}

		public override void Dialog_WaitForShow ()
		{
		}
		
		public override void Run(bool skiptopresync)
		{
			if(skiptopresync) {}
		}
		
		/// <summary>
		/// Builds the path by string concatenation with forward slashes beneath the user's Personal
		/// folder, not with Path.Combine.
		/// </summary>
		public override string GetBrandingPath ()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Library/Application Support/Gardalia";
		}
		
		/// <summary>
		/// Asks the host for the application resources directory, then opens a logo from it. Brands
		/// 2 and 15 have their own files, and any other id, including 0, gets logo-1. The stream is
		/// read-only with shared reading, and the caller must dispose it. FileMode.Open throws if
		/// the file is missing.
		/// </summary>
		public override Stream GetDefaultBrandImage(int brandid)
		{
			ResponseHandler.ResponseStart(ResponseType.eGetPathToApplicationResources, 0);
			string _ExecuteResult = ResponseHandler.ResponseExecuteString();
			ResponseHandler.ResponseExecuteCompleted();
			
			if(brandid == 2)
			{
				_ExecuteResult = Path.Combine(_ExecuteResult, "logo-2.bmp");
				return new FileStream(_ExecuteResult, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			else if(brandid == 15)
			{
				_ExecuteResult = Path.Combine(_ExecuteResult, "logo-15.bmp");
				return new FileStream(_ExecuteResult, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			
			_ExecuteResult = Path.Combine(_ExecuteResult, "logo-1.bmp");
			return new FileStream(_ExecuteResult, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		/// <summary>
		/// Completes setup by setting the briefcase root id through the base.
		/// </summary>
		public void Finished()
		{
			SetBriefcaseRootId();
		}

		/// <summary>
		/// Sends the username and account id to the host. The integer reply is only logged, never
		/// returned.
		/// </summary>
		protected override void UpdateRegistryUserNamesByAccountId(int accountid, string username)
		{
			Logging.LogVerbose("Preparing mono call for eUpdateRegistryUsername");
			ResponseHandler.ResponseStart(ResponseType.eUpdateRegistryUsername, 0);
			ResponseHandler.ResponseSetArgument("Username", username);
			ResponseHandler.ResponseSetIntArgument("accountid", accountid);
            int result = ResponseHandler.ResponseExecuteInt();
            Logging.LogVerbose("Repsonse is: " + result.ToString());
			ResponseHandler.ResponseExecuteCompleted();
		}
		#endregion
    }
}
