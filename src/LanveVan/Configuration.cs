/*
 * Holds one user's client settings and a few machine-wide values, read and written through typed
 * properties. Per-user values go through Get and Set, which keep a per-instance dictionary in
 * front of the Facade setting store under the current user name. Machine-wide values such as
 * server, proxy and host details are fetched from ResponseHandler with a start, execute, completed
 * sequence on every read. Sync and transfer back-off intervals live only in fields of this
 * instance. Sync timestamps follow an order: PreSyncTime is written once, copied into the start
 * buffers, committed to the last-sync keys and then deleted.
 */
namespace LanveVan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Gardalia.Exceptions;
    using Gardalia.Interfaces;
    using Gardalia.Mac;
    using Gardalia.Objects;
    using Gardalia.SocketClient;
    using System.IO;
    using System.Security.Cryptography;

    /// <summary>
    /// The per-user properties share one key namespace, keyed by the string constants below. A key
    /// must be read and written with a consistent type: Cast converts a stored value to the
    /// requested type, and a key whose stored value cannot be cast is reset to the default.
    /// </summary>
    public class Configuration : IConfiguration
    {
        /// <summary>
        /// The interval methods use literal numbers that match these limits and steps. The sync
        /// interval moves between 2000 and 30000 in steps of 2000. The share, download and upload
        /// intervals move between 30000 and 300000 in steps of 30000.
        /// </summary>
        private const int MIN_SYNC_INTERVAL = 2000;
        private const int MIN_SLOW_INTERVAL = 30000;
        private const int MAX_SYNC_INTERVAL = 30000;
        private const int MAX_SLOW_INTERVAL = 300000;
        private const int SYNC_INTERVAL_INCREASE = 2000;
        private const int SLOW_INTERVAL_INCREASE = 30000;
        /// <summary>
        /// The string values, not the constant names, are the keys passed to the setting store.
        /// Changing a string therefore makes existing stored values unreachable under the new name.
        /// </summary>
        private const string SERVER_VAL = "Server";
        private const string PORT_VAL = "Port";
        private const string LASTUSER_VAL = "LastUsedUserName";
        private const string PASSWORD_VAL = "Password";
        private const string DRIVE_VAL = "Drive";
        private const string CACHELOCATION_VAL = "CacheLocation";
        private const string CACHENAME_VAL = "CacheName";
        private const string LASTNAME_VAL = "LastName";
        private const string FIRSTNAME_VAL = "FirstName";
        private const string CLIENTIDENT_VAL = "ClientIdent";
        private const string LASTSYNC_VAL = "LastSync";
        private const string LASTSYNCSHARES_VAL = "LastSyncShares";
        private const string LASTDOWNLOAD_VAL = "LastDownload";
        /// <summary>
        /// The stored key string differs from the constant's name. SetStartupValue,
        /// SetShutdownValue and DidShutdownCorrectly all go through this constant, so they stay in
        /// step.
        /// </summary>
        private const string STARTUP_VAL = "Integrity";
        private const string PRESYNCTIME_VAL = "PreSyncTime";
        private const string FSTHREADS_VAL = "FSThreads";
        private const string DISABLETRANSFER_VAL = "DisableTransfer";
        private const string AUTORESOLVE_VAL = "AutoResolve";
        private const string AUTODOWNLOAD_VAL = "AutoDownload";
        private const string ONLINEPREF_VAL = "OnlinePref";
        private const string PRIORITY_VAL = "Priority";
        private const string INTEGRITYTIME_VAL = "IntegrityTime";
        private const string ONLINEEXT_VAL = "OnlineExcludedExts";
        private const string LOCALEXT_VAL = "LocalExcludedExts";
        private const string STOREOPTION_VAL = "StoreOption";
        private const string ONLINELOWER_VAL = "OnlineLowerLimit";
        private const string ONLINEUPPER_VAL = "OnlineUpperLimit";
        private const string LOCALLOWER_VAL = "LocalLowerLimit";
        private const string LOCALUPPER_VAL = "LocalUpperLimit";
        private const string SHOWHASHING_VAL = "ShowHashing";
        private const string UPLOADBANDWIDTH_VAL = "UploadBandwidth";
        private const string DOWNLOADBANDWIDTH_VAL = "DownloadBandwidth";
        private const string CONNECTIONSPEEDUP_VAL = "ConnectionSpeedUp";
        private const string CONNECTIONSPEEDDOWN_VAL = "ConnectionSpeedDown";
        private const string BASEDOMAIN_VAL = "BaseDomain";
        private const string PROXYSERVER_VAL = "ProxyServer";
        private const string PROXYPORT_VAL = "ProxyPort";
        private const string PROXYTYPE_VAL = "ProxyType";
        private const string PROXYUSERNAME_VAL = "ProxyUsername";
        private const string PROXYPASSWORD_VAL = "ProxyPassword";
        private const string FIRSTRUN_VAL = "FirstRun";
        private const string DEVELOPMENT_VAL = "Development";
        private const string CLEARUPLOAD_VAL = "ClearUpload";
        private const string MULTITHREADED_VAL = "UseMultipleConnections";
        private const string CONNECTION_VAL = "ConnectionNumber";
        private const string SCANDELAY_VAL = "ScanDelay";
        private const string P2PTRANSFERS_VAL = "EnableLanTransfer";
        private const string ENCRYPTTRANSFERS_VAL = "EncryptTransfers";
        private const string ENABLELDRIVE_VAL = "EnableLDrive";
        private const string ENABLEBACKUP_VAL = "EnableBackup";
        private const string ALLOWLDRIVE_VAL = "AllowLDrive";
        private const string ALLOWBACKUP_VAL = "AllowBackup";
        private const string ALLOWSHARING_VAL = "AllowSharing";
        private const string SUPPORT_VAL = "SupportEmail";
        private const string BRANDID_VAL = "BrandID";
        /// <summary>
        /// This is the only public key constant, so code outside this class can refer to the same
        /// stored key that DirtyFileScanLastIndex uses.
        /// </summary>
        public const string DIRTY_SCAN_LAST_INDEX = "RebuildChangeScanLastIndex";
        private const string BACKUP_SHOW_OVERLAYS = "ShowBackupOverlays";
        private const string BACKUP_SCHEDULED_TIME = "RealTimeScanningDailyScan";
        private const string BACKUP_EXCLUDED_EXTENSIONS = "BackupExcludedExts";
        private const string VSS_ENABLED_VAL = "VSSEnabled";
        private const string ACCOUNTID_VAL = "AccountId";
        private const string ACCOUNTTYPE_VAL = "AccountType";
        private const string BACKUPPOSITIONINTERVAL_VAL = "BackupPositionInterval";
        private const string IDLEWAIT_VAL = "IdleWaitTime";
        private const string IDLECHECK_VAL = "IdleCheckTime";
        private const string IDLEREBUILD_VAL = "IdleRebuildDelay";
        private const string BUSYREBUILD_VAL = "BusyRebuildDelay";
        private const string IDLEBACKUP_VAL = "IdleBackupScanDelay";
        private const string BUSYBACKUP_VAL = "BusyBackupScanDelay";
        private const string IDLEHASH_VAL = "IdleHashDelay";
        private const string BUSYHASH_VAL = "BusyHashDelay";
        private const string IDLECOMMS_VAL = "IdleCommsDelay";
        private const string BUSYCOMMS_VAL = "BusyCommsDelay";
        private const string DELAYHASH_VAL = "DelayHashWhenQueueEmpty";
        private const string STARTUPSCANDELAY_VAL = "StartupScanDelay";
        private const string IDLETRANSFER_VAL = "IdleTransferDelay";
        private const string BUSYTRANSFER_VAL = "BusyTransferDelay";
        private const string WATCHERS_VAL = "RealTimeScanningEnabled";
        private const string TRANSFERIP_VAL = "TransferServerIP";
        private const string TRANSFERPORT_VAL = "TransferServerPort";
        private const string LINKEDACCOUNTS_VAL = "LinkedAccounts";
        private const string SHOULDMOUNT_VAL = "ShouldMountDrive";
        private const string SHOWTEAMFOLDERS_VAL = "ShowTeamFolders";
        private const string EXEPATH_VAL = "ExePath";
        private const string BACKUPSCANPERIOD_VAL = "BackupScanPeriod";
        private const string BACKUPSCANSTART_VAL = "BackupScanStart";
        private const string BACKUPSCANEND_VAL = "BackupScanEnd";
        private const string BACKUPSCANFILTER_VAL = "BackupScanFilteringEnabled";
        private const string LASTFULLSCAN_VAL = "LastFullScan";
        private const string RESOLVESYNCCONFLICTS_VAL = "ResolveSyncConflicts";
        private const string RESOLVEDATACONFLICTS_VAL = "ResolveDataConflicts";
        private const string TRANSFERTIMEFILTER_VAL = "TransferTimeFilter";
        private const string TRANSFERFILTERSTART_VAL = "TransferFilterStart";
        private const string TRANSFERFILTEREND_VAL = "TransferFilterEnd";
        private const string LOGBUFFERSIZE_VAL = "LogBuffersize";
        private const string STACKWORKERDELAY_VAL = "StackWorkerDelay";
        private const string IGNORESERVEREXCL_VAL = "IgnoreServerExclusions";
        private const string THROTTLEBYTESUP_VAL = "ThrottleBytesUp";
        private const string THROTTLEBYTESDOWN_VAL = "ThrottleBytesDown";
        private const string ENCRYPTNEWFILES_VAL = "Encrypt";
        private const string BILLINGDETAILS_VAL = "BDWrapper";
        /// <summary>
        /// This key holds the base64 form of the encryption key returned by EncKey.
        /// </summary>
        private const string EK_VAL = "State";
        /// <summary>
        /// This is the base64 text of a zero-length array. Used as a default, it makes
        /// Convert.FromBase64String return an empty array when a timestamp or blob key is missing.
        /// Callers then test for a missing value with Length == 0.
        /// </summary>
        private static string ZeroByteBase64String = Convert.ToBase64String(new byte[0]);
        /// <summary>
        /// This is the per-instance read cache of stored values by key. Get fills it on a miss, and
        /// Set writes to it before writing to the store. Del, DelCache, InvalidateSettingCache and
        /// ClearSettingCache remove entries from it. Every access locks on the dictionary itself.
        /// </summary>
        private Dictionary<string, object> Cache = new Dictionary<string, object>();

        /// <summary>
        /// All per-user reads and writes are scoped to this name. The finalizer sets it to null.
        /// </summary>
        protected string _username;
        /// <summary>
        /// These hold the sync and download start points in memory. They are written to the store
        /// only by CommitSyncTime and CommitDownloadTime, and only when they are not empty.
        /// </summary>
        private byte[] _syncstart;
        private byte[] _downloadstart;
        /// <summary>
        /// These back-off intervals are not persisted. Each new instance starts them at 30000, and
        /// the Increase, Decrease and Reset methods below change them.
        /// </summary>
        private int _syncinterval;
        private int _shareinterval;
        private int _downloadinterval;
        private int _uploadinterval;
        private string _net2installed;
        private string _net3installed;
        private string _net35installed;
        private string _net4installed;
        /// <summary>
        /// This caches the key produced by EncKey. It is read and written under lock(this).
        /// </summary>
        private byte[] _enckey;
        /// <summary>
        /// These values are only set and returned through ClientLimit and NasLimit and are never
        /// stored.
        /// </summary>
        private int clientLimit;
        private int nasLimit;

        public Configuration(string username)
        {
            // Nothing is read from the store here. Values load lazily on the first Get for each
            // key. The start buffers begin empty so the Commit methods skip writing until a sync
            // start has been set.
            this._syncstart = new byte[0];
            this._downloadstart = new byte[0];
            this._username = username;
            this._syncinterval = 0x7530;
            this._shareinterval = 0x7530;
            this._downloadinterval = 0x7530;
            this._uploadinterval = 0x7530;
        }

        /// <summary>
        /// The user name comes from the LastUsedUserName request. An empty result raises
        /// ConfigurationException, so a Configuration is not built without a user.
        /// </summary>
        public Configuration() : this(Configuration.LastUsedUserName)
        {
            if (this._username == string.Empty)
            {
                throw new Gardalia.Exceptions.ConfigurationException("Cannot find last used user");
            }
        }

        /// <summary>
        /// This always returns an empty string after logging a detail message. ExePath returns the
        /// same value.
        /// </summary>
        public static string StaticExePath
        {
            get
            {
                Logging.LogDetail("Configuration.StaticExePath is not implemented!");
                return string.Empty;
            }
        }

        /// <summary>
        /// Each access is a complete request: start with a response type, optionally set arguments,
        /// execute, then mark it completed. The setter passes the name under the argument
        /// "username" before executing.
        /// </summary>
        public static string LastUsedUserName
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetLastUsedUserNameResponse, 0);
                string str = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return str;
            }
            set
            {
                ResponseHandler.ResponseStart(ResponseType.eSetLastUsedUserNameResponse, 0);
                ResponseHandler.ResponseSetArgument("username", value);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
        }

        public static string StaticTransferServerAddress
        {
            get
            {
                Logging.LogDetail("Configuration.StaticTransferServerAddress is not implemented!");
                return string.Empty;
            }
        }

        /// <summary>
        /// This always returns 0 and logs the same message text as StaticTransferServerAddress.
        /// </summary>
        public static int StaticTransferServerPort
        {
            get
            {
                Logging.LogDetail("Configuration.StaticTransferServerAddress is not implemented!");
                return 0;
            }
        }

        public static string StaticServerAddress
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetServerAddress, 0);
                string str = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return str;
            }
        }

        /// <summary>
        /// This returns null when the response is empty or is not a valid integer, so callers must
        /// handle a missing port. For example, "443" gives 443, while "" or "abc" gives null.
        /// </summary>
        public static int? StaticServerPort
        {
            get
            {
                int result;
                ResponseHandler.ResponseStart(ResponseType.eGetServerPort, 0);
                string str = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                if (string.IsNullOrEmpty(str))
                    return null;
                return int.TryParse(str, out result) ? new int?(result) : null;
            }
        }

        public static string StaticProxyAddress
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetProxyAddress, 0);
                string str = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return str;
            }
            // The setter only logs. A value assigned here, or through the instance ProxyAddress
            // property, is not stored, and the getter keeps returning the response value.
            set
            {
                Logging.LogNormal("StaticProxyAddress set not used on Mac");
            }
        }

        public static string StaticProxyUsername
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetProxyUsername, 0);
                string str = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return str;
            }
            set
            {
                Logging.LogNormal("StaticProxyUsername set not used on Mac");
            }
        }

        public static string StaticProxyPassword
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetProxyPassword, 0);
                string str = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return str;
            }
            set
            {
                Logging.LogNormal("StaticProxyPassword set not used on Mac");
            }
        }

        /// <summary>
        /// The port is read with ResponseExecuteInt instead of being parsed from a string as
        /// StaticServerPort does, so there is no null case here.
        /// </summary>
        public static int StaticProxyPort
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetProxyPort, 0);
                int num = ResponseHandler.ResponseExecuteInt();
                ResponseHandler.ResponseExecuteCompleted();
                return num;
            }
            set
            {
                Logging.LogNormal("StaticProxyPort set not used on Mac");
            }
        }

        public static ProxyType StaticProxyType
        {
            get
            {
                ResponseHandler.ResponseStart(ResponseType.eGetProxyType, 0);
                // The integer from the response is cast straight to ProxyType without a range
                // check.
                ProxyType type = (ProxyType)ResponseHandler.ResponseExecuteInt();
                ResponseHandler.ResponseExecuteCompleted();
                return type;
            }
            set
            {
                Logging.LogNormal("StaticProxyType set not used on Mac");
            }
        }

        /// <summary>
        /// This always returns an empty string. CacheFolder uses it as its default, so CacheFolder
        /// is empty until a cache location is stored.
        /// </summary>
        public static string SystemDriveName
        {
            get
            {
                Logging.LogDetail("Configuration.SystemDriveName is not implemented!");
                return string.Empty;
            }
        }

        /// <summary>
        /// These four properties return fixed values and do not read the _net fields.
        /// </summary>
        public bool IsNet2Installed
        {
            get
            {
                return false;
            }
        }

        public bool IsNet3Installed
        {
            get
            {
                return true;
            }
        }

        public bool IsNet35Installed
        {
            get
            {
                return false;
            }
        }

        public bool IsNet4Installed
        {
            get
            {
                return false;
            }
        }

        public string ServerAddress
        {
            get
            {
                return StaticServerAddress;
            }
        }

        public int? ServerPort
        {
            get
            {
                return StaticServerPort;
            }
        }

        /// <summary>
        /// These instance proxy properties pass through to the static ones. Their setters therefore
        /// only log, as the static setters do.
        /// </summary>
        public ProxyType ProxyType
        {
            get
            {
                return StaticProxyType;
            }
            set
            {
                StaticProxyType = value;
            }
        }

        public string ProxyUsername
        {
            get
            {
                return StaticProxyUsername;
            }
            set
            {
                StaticProxyUsername = value;
            }
        }

        public string ProxyPassword
        {
            get
            {
                return StaticProxyPassword;
            }
            set
            {
                StaticProxyPassword = value;
            }
        }

        public string ProxyAddress
        {
            get
            {
                return StaticProxyAddress;
            }
            set
            {
                StaticProxyAddress = value;
            }
        }

        public int ProxyPort
        {
            get
            {
                return StaticProxyPort;
            }
            set
            {
                StaticProxyPort = value;
            }
        }

        /// <summary>
        /// This always returns an empty string, and the setter discards its value. PackageSettings
        /// still includes it under "DriveLetter".
        /// </summary>
        public string DriveLetter
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        /// <summary>
        /// This is true when either the briefcase drive is enabled, which needs both the allow and
        /// enable keys, or team folders are shown.
        /// </summary>
        public bool HasLDrive
        {
            get
            {
                return (this.EnableBriefcase || this.ShowTeamFolders);
            }
        }

        /// <summary>
        /// This and the following hardware and host properties each issue a fresh request on every
        /// read; nothing is cached.
        /// </summary>
        public string ComputerIdentifier
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetComputerIdentifier, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string HostName
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetHostName, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string OSVersion
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetOSVersion, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string HDD
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetHDD, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string Processor
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetProcessor, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string Memory
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetMemory, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string IP
        {
            get
            {
                string res;
                ResponseHandler.ResponseStart(ResponseType.eGetIP, 0);
                res = ResponseHandler.ResponseExecuteString();
                ResponseHandler.ResponseExecuteCompleted();
                return res;
            }
        }

        public string ExePath
        {
            get
            {
                return Configuration.StaticExePath;
            }
        }

        public BillingDetailsWrapper BillingDetails
        {
            get
            {
                // A missing key decodes to an empty array, and the result is null.
                byte[] buffer = Convert.FromBase64String(this.Get<string>(BILLINGDETAILS_VAL, ZeroByteBase64String));
                if (buffer.Length != 0)
                {
                    // Any exception from the wrapper's constructor is swallowed. Stored bytes that
                    // cannot be unpacked therefore also yield null rather than an error.
                    try
                    {
                        return new BillingDetailsWrapper(buffer);
                    }
                    catch
                    {
                    }
                }
                return null;
            }
            set
            {
                // Assigning null is ignored, so this setter cannot clear stored billing details.
                // The stored key keeps its previous value.
                if (value != null)
                {
                    byte[] buffer = value.Pack();
                    this.Set<string>(BILLINGDETAILS_VAL, Convert.ToBase64String(buffer));
                }
            }
        }

        /// <summary>
        /// The key is read from the in-memory field first, then from the stored base64 value, and
        /// is only generated when both are empty. A newly generated key is saved before it is
        /// cached, so later instances read the same key instead of making a new one. Generation
        /// runs under the lock after reading the stored value again, so two threads that both miss
        /// end up with the same key.
        /// </summary>
        public byte[] EncKey
        {
            // This first lock gives a fast path when an earlier call has already cached the key.
            get
            {
                lock(this)
                {
                    if (_enckey != null)
                        return _enckey;
                }

                // The stored value is read outside the lock. A non-empty stored key is cached and
                // returned without generating anything.
                byte[] key = Convert.FromBase64String(Get<string>(EK_VAL, string.Empty));
                if (key.Length > 0)
                {
                    lock (this)
                    {
                        _enckey = key;
                    }
                    return _enckey;
                }

                lock (this)
                {
                    if (_enckey == null)
                    {
                        key = Convert.FromBase64String(Get<string>(EK_VAL, string.Empty));
                        if (key.Length == 0)
                        {
                            key = GenerateNewKey(AccountId);
                            Set<string>(EK_VAL, Convert.ToBase64String(key));
                        }
                        _enckey = key;
                    }
                }
                return _enckey;
            }
        }

        /// <summary>
        /// This flag is stored as an integer and only the value 1 reads as true, so any other
        /// stored number reads as false.
        /// </summary>
        public bool EncryptNewFiles
        {
            get
            {
                return this.Get<int>(ENCRYPTNEWFILES_VAL, 0) == 1;
            }
            set
            {
                Set<int>(ENCRYPTNEWFILES_VAL, value?1:0);
            }
        }

        /// <summary>
        /// This is read-only here and defaults to false. The key can only be changed by writing it
        /// elsewhere in the store.
        /// </summary>
        public bool IgnoreServerExclusions
        {
            get
            {
                return this.Get<int>(IGNORESERVEREXCL_VAL, 0) == 1;
            }
        }

        public bool ShowTeamFolders
        {
            get
            {
                return this.Get<int>(SHOWTEAMFOLDERS_VAL, 0) == 1;
            }
            set
            {
                this.Set<int>(SHOWTEAMFOLDERS_VAL, value?1:0);
            }
        }

        /// <summary>
        /// Unlike the integer-backed flags above, this flag is stored as a bool. Writing the same
        /// key as an int elsewhere would go through Cast when it is read back.
        /// </summary>
        public virtual bool EncryptTransfers
        {
            get
            {
                return this.Get<bool>(ENCRYPTTRANSFERS_VAL, false);
            }
            set
            {
                this.Set<bool>(ENCRYPTTRANSFERS_VAL, value);
            }
        }

        /// <summary>
        /// BrandID, BaseDomain and SupportEmail fall back to the literal defaults shown when
        /// nothing is stored.
        /// </summary>
        public virtual int BrandID
        {
            get
            {
                return this.Get<int>(BRANDID_VAL, 2);
            }
            set
            {
                this.Set<int>(BRANDID_VAL, value);
            }
        }

        public virtual string BaseDomain
        {
            get
            {
                return this.Get<string>(BASEDOMAIN_VAL, "cloudfiles.example");
            }
            set
            {
                this.Set<string>(BASEDOMAIN_VAL, value);
            }
        }

        public virtual string SupportEmail
        {
            get
            {
                return this.Get<string>(SUPPORT_VAL, "support@helpdesk.example");
            }
            set
            {
                this.Set<string>(SUPPORT_VAL, value);
            }
        }

        /// <summary>
        /// The briefcase permission is read from the key named by ALLOWLDRIVE_VAL. It defaults to
        /// 1, so it is allowed until it is stored as 0.
        /// </summary>
        public bool AllowBriefcase
        {
            get
            {
                return this.Get<int>(ALLOWLDRIVE_VAL, 1) == 1;
            }
            set
            {
                this.Set<int>(ALLOWLDRIVE_VAL, value?1:0);
            }
        }

        /// <summary>
        /// AllowBackup is stored as a bool, while AllowBriefcase and AllowSharing are stored as 1
        /// or 0 integers.
        /// </summary>
        public bool AllowBackup
        {
            get
            {
                return this.Get<bool>(ALLOWBACKUP_VAL, true);
            }
            set
            {
                this.Set<bool>(ALLOWBACKUP_VAL, value);
            }
        }

        public virtual bool AllowSharing
        {
            get
            {
                return this.Get<int>(ALLOWSHARING_VAL, 1) == 1;
            }
            set
            {
                this.Set<int>(ALLOWSHARING_VAL, value?1:0);
            }
        }

        /// <summary>
        /// EnableBackup is true only when AllowBackup is true and the stored enable flag is 1.
        /// Setting it to true has no effect while AllowBackup is false, because the getter still
        /// returns false.
        /// </summary>
        public bool EnableBackup
        {
            get
            {
                return this.AllowBackup && (this.Get<int>(ENABLEBACKUP_VAL, 1) == 1);
            }
            set
            {
                this.Set<int>(ENABLEBACKUP_VAL, value?1:0);
            }
        }

        public AccountType AccountType
        {
            // The non-generic call infers int from the default of 2. The stored number is narrowed
            // to short and then cast to AccountType. The setter stores the enum's short value
            // widened to int, which keeps the stored type consistent with the getter.
            get { return (AccountType) (short) Get(ACCOUNTTYPE_VAL, 2); }
            set { Set<int>(ACCOUNTTYPE_VAL, (short) value); }
        }

        public int AccountId
        {
            // This defaults to 0 when no account id is stored. EncKey passes this value to
            // GenerateNewKey when it creates a key.
            get
            {
                return this.Get<int>(ACCOUNTID_VAL, 0);
            }
            set
            {
                this.Set<int>(ACCOUNTID_VAL, value);
            }
        }

        /// <summary>
        /// The same rule as EnableBackup applies: both the allow key and the enable key must be 1
        /// for this to return true.
        /// </summary>
        public bool EnableBriefcase
        {
            get
            {
                return (this.AllowBriefcase && (this.Get<int>(ENABLELDRIVE_VAL, 1) == 1));
            }
            set
            {
                this.Set<int>(ENABLELDRIVE_VAL, value?1:0);
            }
        }

        public virtual bool EnableP2P
        {
            get
            {
                return this.Get<int>(P2PTRANSFERS_VAL, 0) == 1;
            }
            set
            {
                this.Set<int>(P2PTRANSFERS_VAL, value?1:0);
            }
        }

        /// <summary>
        /// A configuration is valid only when a cache folder, a client identifier and a password
        /// are all stored. With nothing stored, CacheFolder defaults to the empty SystemDriveName,
        /// so IsValid is false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return (((this.CacheFolder != string.Empty) && (this.ClientIdent != string.Empty)) && !string.IsNullOrEmpty(this.Password));
            }
        }

        /// <summary>
        /// This returns the in-memory value that DecreaseSyncInterval, IncreaseSyncInterval and
        /// ResetSyncInterval adjust. It starts at 30000.
        /// </summary>
        public int SyncInterval
        {
            get
            {
                return this._syncinterval;
            }
        }

        public int BackupPositionInterval
        {
            get
            {
                // The default, 0x927c0, is 600000.
                return this.Get<int>(BACKUPPOSITIONINTERVAL_VAL, 0x927c0);
            }
        }

        /// <summary>
        /// These are plain field accessors. Assigning here changes only memory until CommitSyncTime
        /// or CommitDownloadTime writes the value.
        /// </summary>
        public byte[] SyncStart
        {
            get
            {
                return this._syncstart;
            }
            set
            {
                this._syncstart = value;
            }
        }

        public byte[] DownloadStart
        {
            get
            {
                return this._downloadstart;
            }
            set
            {
                this._downloadstart = value;
            }
        }

        public string Password
        {
            get
            {
                // The password is stored as base64 of its UTF-8 bytes. A missing key decodes to an
                // empty array and so to an empty string.
                return Encoding.UTF8.GetString(Convert.FromBase64String(this.Get<string>(PASSWORD_VAL, string.Empty)));
            }
            set
            {
                // The value is encoded before storing, so the stored text is the base64 form, not
                // the raw password.
                this.Set<string>(PASSWORD_VAL, Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
            }
        }

        public string Username
        {
            get
            {
                return this._username;
            }
        }

        public virtual int FSThreads
        {
            get
            {
                return this.Get<int>(FSTHREADS_VAL, 0);
            }
            set
            {
                this.Set<int>(FSTHREADS_VAL, value);
            }
        }

        public virtual string CacheFolder
        {
            get
            {
                // This defaults to SystemDriveName, which is empty, when no cache location has
                // been stored.
                return this.Get<string>(CACHELOCATION_VAL, SystemDriveName);
            }
            set
            {
                this.Set<string>(CACHELOCATION_VAL, value);
            }
        }

        public virtual bool IsDevelopment
        {
            get
            {
                return this.Get<int>(DEVELOPMENT_VAL, 0) == 1;
            }
            set
            {
                this.Set<int>(DEVELOPMENT_VAL, value?1:0);
            }
        }

        public string CacheName
        {
            get
            {
                return this.Get<string>(CACHENAME_VAL, string.Empty);
            }
            set
            {
                this.Set<string>(CACHENAME_VAL, value);
            }
        }

        public string ClientIdent
        {
            get
            {
                return this.Get<string>(CLIENTIDENT_VAL, string.Empty);
            }
            set
            {
                this.Set<string>(CLIENTIDENT_VAL, value);
            }
        }

        public virtual string Priority
        {
            get
            {
                return this.Get<string>(PRIORITY_VAL, string.Empty);
            }
            set
            {
                this.Set<string>(PRIORITY_VAL, value);
            }
        }

        /// <summary>
        /// The key argument is not used. The result only reflects whether the LastUsedUserName
        /// request returns a non-empty name.
        /// </summary>
        public static bool StaticUserKeyExists(string key)
        {
            Logging.LogDetail("Configuration.StaticUserKeyExists is not implemented!");
            return !string.IsNullOrEmpty(Configuration.LastUsedUserName);
        }
        /// <summary>
        /// This passes the name straight to StaticUserKeyExists, so the answer is the same for
        /// every username.
        /// </summary>
        public bool UserKeyExists(string username)
        {
            return Configuration.StaticUserKeyExists(username);
        }

        /// <summary>
        /// This fills 32 bytes from the platform's cryptographic random number generator. The
        /// account id argument is not used in building the key.
        /// </summary>
        private static byte[] GenerateNewKey(int accountid)
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }

            return key;
        }

        /// <summary>
        /// This builds a snapshot of selected settings keyed by name. Some keys use the string
        /// constants and others use literal names such as "DriveLetter" and "StoreLocally", so
        /// consumers must use the same names.
        /// </summary>
        public Hashtable PackageSettings()
        {
            Hashtable hashtable = new Hashtable();
            hashtable.Add("DriveLetter", this.DriveLetter);
            hashtable.Add("CacheFolder", this.CacheFolder);
            hashtable.Add(CACHENAME_VAL, this.CacheName);
            hashtable.Add(PRIORITY_VAL, this.Priority);
            // Any timestamp shorter than 8 bytes, including a missing one, is replaced with 8 zero
            // bytes, so consumers always get at least 8 bytes.
            hashtable.Add("LastDownSync", (this.LastDownSync.Length >= 8) ? this.LastDownSync : new byte[8]);
            hashtable.Add("LastDownSyncShares", (this.LastDownSyncShares.Length >= 8) ? this.LastDownSyncShares : new byte[8]);
            hashtable.Add(LASTDOWNLOAD_VAL, (this.LastDownload.Length >= 8) ? this.LastDownload : new byte[8]);
            // The speed and bandwidth values are read with the same defaults ThrottleBytesUp and
            // ThrottleBytesDown use: 64 and 512 for speed and 100 for both percentages.
            hashtable.Add(CONNECTIONSPEEDUP_VAL, this.Get<long>(CONNECTIONSPEEDUP_VAL, 0x40L));
            hashtable.Add(UPLOADBANDWIDTH_VAL, this.Get<long>(UPLOADBANDWIDTH_VAL, 100L));
            hashtable.Add(CONNECTIONSPEEDDOWN_VAL, this.Get<long>(CONNECTIONSPEEDDOWN_VAL, 0x200L));
            hashtable.Add(DOWNLOADBANDWIDTH_VAL, this.Get<long>(DOWNLOADBANDWIDTH_VAL, 100L));
            hashtable.Add("OpenOnlineFilePreference", this.OpenOnlineFilePreference);
            hashtable.Add(ONLINEEXT_VAL, this.OnlineExcludedExts);
            hashtable.Add(LOCALEXT_VAL, this.LocalExcludedExts);
            hashtable.Add("StoreLocally", this.StoreLocally);
            hashtable.Add(ONLINELOWER_VAL, this.OnlineLowerLimit);
            hashtable.Add(ONLINEUPPER_VAL, this.OnlineUpperLimit);
            hashtable.Add(LOCALLOWER_VAL, this.LocalLowerLimit);
            hashtable.Add(LOCALUPPER_VAL, this.LocalUpperLimit);
            hashtable.Add(CLEARUPLOAD_VAL, this.ClearUpload);
            hashtable.Add(MULTITHREADED_VAL, this.UseMultipleConnections);
            return hashtable;
        }

        /// <summary>
        /// This converts a raw stored value toward the requested type. It leaves the value
        /// unchanged when the type already matches, or when a string[] is requested as object[] so
        /// that GetArrayOf can copy it.
        /// </summary>
        private static object Cast(object value, Type type, string key, string prefix)
        {
            if (value != null)
            {
                if (!value.GetType().Equals(type) && !((value is string[]) && type.Equals(typeof(object[]))))
                {
                    // Convert.ChangeType is tried only when the value is neither exactly the type
                    // nor assignable to it. For example, a stored int of 1 requested as long is
                    // converted to 1L.
                    if (!type.IsAssignableFrom(value.GetType()))
                    {
                        try
                        {
                            // Only InvalidCastException is caught. It is logged and the
                            // unconverted value is returned, and Get's cast to T then fails and
                            // resets the key to its default. Other exceptions from ChangeType are
                            // not caught here and reach the caller.
                            value = Convert.ChangeType(value, type);
                        }
                        catch (InvalidCastException e)
                        {
                            Logging.LogError("Cast {4} {0} ERR {2} is not {1} ({3})\r\n{5}", key, type.Name, (value != null) ? value.GetType().Name : "[null]", value, prefix, e);
                        }
                    }
                }
            }
            else
            {
                // A null value is only logged and returned as null.
                Logging.LogNormal("Cast {4} {0} ERR {2} is not {1} ({3})", key, type.Name, (value != null) ? value.GetType().Name : "[null]", value, prefix);
            }
            return value;
        }

        /// <summary>
        /// ConfigGet and ConfigSet reach a separate, non-per-user store through Facade.ConfigGet
        /// and Facade.ConfigSet. They pass values through the same Cast rules.
        /// </summary>
        private static object ConfigGet<T>(string key)
        {
            object value = Facade.ConfigGet(key);
            return Cast(value, typeof(T), key, "CGET");
        }

        private static void ConfigSet<T>(string key, object value)
        {
            value = Cast(value, typeof(T), key, "CSET");
            Facade.ConfigSet(key, value);
        }

        /// <summary>
        /// The array is read as object[] and copied element by element into a new T[]. Array.Copy
        /// throws if an element is not a T. A null stored array gives a null result rather than an
        /// empty one.
        /// </summary>
        private T[] GetArrayOf<T>(string key, object[] defaultValue)
        {
            T[] destinationArray = null;
            object[] objArray = this.Get<object[]>(key, defaultValue);
            if (objArray != null)
            {
                destinationArray = new T[objArray.Length];
                Array.Copy(objArray, destinationArray, objArray.Length);
            }
            return destinationArray;
        }

        /// <summary>
        /// A cached entry is returned without touching the store. On a miss, the setting is read
        /// from Facade for the current user, with the default passed along. The result is converted
        /// by Cast, cast to T and cached before it is returned.
        /// </summary>
        private T Get<T>(string key, T defaultValue)
        {
            object value = defaultValue;
            lock (this.Cache)
            {
                try
                {
                    if (!this.Cache.TryGetValue(key, out value))
                    {
                        // The assignment inside the cast sets value before the cast to T runs. If
                        // the cast throws, value still holds the uncast object until the catch
                        // block replaces it.
                        this.Cache[key] = (T)(value = Configuration.Cast(Facade.SettingGet((int)ConfigurationValueType.eSet, this._username, key, defaultValue), typeof(T), key, "GET"));
                    }
                }
                catch (InvalidCastException e)
                {
                    // When the stored value cannot be cast to T, the default is written back
                    // through Set. This overwrites both the cache and the stored value, so later
                    // reads get the default.
                    this.Set<T>(key, (T)(value = defaultValue));
                    Logging.LogDetail("Get<{0}>(Key {1}, DefaultValue {2}) -> {3} ({4}) Invalid type, resetting to default value\r\n{5}", typeof(T).Name, key, defaultValue, value, value.GetType().Name, e);
                }
            }
            return (T)value;
        }

        /// <summary>
        /// Writing null deletes the key from the cache and the store instead of storing a null.
        /// With nothing stored, the next Get returns its default.
        /// </summary>
        protected void Set<T>(string key, T value)
        {
            if (value==null)
            {
                this.Del(key);
                return;
            }
            lock (this.Cache)
            {
                // The cache entry is set inside the call's argument list, before Facade.SettingSet
                // runs, and both happen under the cache lock. A reader on another thread therefore
                // never sees the store and the cache disagree for long.
                Facade.SettingSet((int)ConfigurationValueType.eSet, this._username, key, this.Cache[key] = value);
            }
        }

        /// <summary>
        /// The cache entry is removed first, then the stored setting, so the next Get reads the
        /// store and falls back to the default.
        /// </summary>
        protected void Del(string key)
        {
            this.DelCache(key);
            Facade.SettingDelete((int)ConfigurationValueType.eSet, this._username, key);
        }

        protected void DelCache(string key)
        {
            lock (this.Cache)
            {
                if (this.Cache.ContainsKey(key))
                {
                    this.Cache.Remove(key);
                }
            }
        }


        /// <summary>
        /// Only the value name is used. The entry is dropped from this instance's cache, and the
        /// next Get reads the store again regardless of the type or username passed.
        /// </summary>
        public void InvalidateSettingCache(ConfigurationValueType type, string username, string valueName)
        {
            this.DelCache(valueName);
        }

        /// <summary>
        /// After this, every property rereads the store on first access. In-memory fields such as
        /// the intervals and start buffers are not affected.
        /// </summary>
        public void ClearSettingCache()
        {
            lock (this.Cache)
            {
                this.Cache.Clear();
            }
        }

        /// <summary>
        /// Both overloads have empty bodies and do nothing.
        /// </summary>
        public void CreateVistaShortcut()
        {
        }

        public void CreateVistaShortcut(string path)
        {
        }

        /// <summary>
        /// This commits the in-memory sync start as LastDownSync and deletes PreSyncTime. When
        /// _syncstart is empty, nothing is written and PreSyncTime is kept.
        /// </summary>
        public void CommitSyncTime()
        {
            if (this._syncstart.Length != 0)
            {
                this.LastDownSync = this._syncstart;
                this.DeletePreSyncTime();
            }
        }

        public void DeleteLastSyncTime()
        {
            this.Del(LASTSYNC_VAL);
        }

        /// <summary>
        /// This writes the download start to the key LastDownload reads. Unlike CommitSyncTime, it
        /// does not delete PreSyncTime.
        /// </summary>
        public void CommitDownloadTime()
        {
            if (this._downloadstart.Length != 0)
            {
                this.Set<string>(LASTDOWNLOAD_VAL, Convert.ToBase64String(this._downloadstart));
            }
        }

        /// <summary>
        /// This is paired with SetShutdownValue. The marker stays at 1 while running, so after a
        /// run that ends without SetShutdownValue, DidShutdownCorrectly returns false.
        /// </summary>
        public void SetStartupValue()
        {
            this.Set<int>(STARTUP_VAL, 1);
        }

        public void SetShutdownValue()
        {
            this.Del(STARTUP_VAL);
        }

        /// <summary>
        /// Both buffers are copied from PreSyncTime before CommitSyncTime runs, because
        /// CommitSyncTime deletes PreSyncTime. Reading it afterwards would give an empty array. If
        /// PreSyncTime is empty, both commits skip writing and only the deletion happens.
        /// </summary>
        public void SetFinishedPreSync()
        {
            this._syncstart = (byte[])this.PreSyncTime.Clone();
            this._downloadstart = (byte[])this.PreSyncTime.Clone();
            this.CommitSyncTime();
            this.CommitDownloadTime();
            // This runs even when CommitSyncTime has already deleted the key. It is also what
            // clears PreSyncTime when the copied buffer was empty.
            this.DeletePreSyncTime();
        }

        /// <summary>
        /// PreSyncTime can only be set again after this, because its setter refuses to overwrite a
        /// non-empty value.
        /// </summary>
        public void DeletePreSyncTime()
        {
            this.Del(PRESYNCTIME_VAL);
        }

        public void SetFinishedIntegritySync()
        {
            this.Del(INTEGRITYTIME_VAL);
        }

        /// <summary>
        /// This grows by 30000 while below 300000, so the sequence is 30000, 60000 and so on up to
        /// 300000, where it stays. The two interval methods that follow use the same steps.
        /// </summary>
        public int IncreaseShareInterval()
        {
            if (this._shareinterval < 300000)
            {
                this._shareinterval += 0x7530;
            }
            return this._shareinterval;
        }

        public int ResetShareInterval()
        {
            this._shareinterval = 0x7530;
            return this._shareinterval;
        }

        public int IncreaseDownloadInterval()
        {
            if (this._downloadinterval < 300000)
            {
                this._downloadinterval += 0x7530;
            }
            return this._downloadinterval;
        }

        public int ResetDownloadInterval()
        {
            this._downloadinterval = 0x7530;
            return this._downloadinterval;
        }

        public int IncreaseUploadInterval()
        {
            if (this._uploadinterval < 300000)
            {
                this._uploadinterval += 0x7530;
            }
            return this._uploadinterval;
        }

        public int ResetUploadInterval()
        {
            this._uploadinterval = 0x7530;
            return this._uploadinterval;
        }

        /// <summary>
        /// This shrinks by 2000 while above 2000. From 30000 it goes 28000, 26000 and so on down to
        /// 2000 and no lower. Because the values stay multiples of 2000, the floor is exact.
        /// </summary>
        public int DecreaseSyncInterval()
        {
            if (this._syncinterval > 0x7d0)
            {
                this._syncinterval -= 0x7d0;
            }
            return this._syncinterval;
        }

        /// <summary>
        /// This grows by 2000 while below 30000. Since steps and limits line up, it stops exactly
        /// at 30000, the same value ResetSyncInterval restores.
        /// </summary>
        public int IncreaseSyncInterval()
        {
            if (this._syncinterval < 0x7530)
            {
                this._syncinterval += 0x7d0;
            }
            return this._syncinterval;
        }

        public int ResetSyncInterval()
        {
            this._syncinterval = 0x7530;
            return this._syncinterval;
        }

        public string FirstName
        {
            get
            {
                return this.Get<string>(FIRSTNAME_VAL, string.Empty);
            }
            set
            {
                this.Set<string>(FIRSTNAME_VAL, value);
            }
        }

        public string LastName
        {
            get
            {
                return this.Get<string>(LASTNAME_VAL, string.Empty);
            }
            set
            {
                this.Set<string>(LASTNAME_VAL, value);
            }
        }

        /// <summary>
        /// Timestamps are stored as base64 text and returned as the decoded bytes. A missing key
        /// gives an empty array.
        /// </summary>
        public byte[] LastDownSync
        {
            get
            {
                return Convert.FromBase64String(this.Get<string>(LASTSYNC_VAL, ZeroByteBase64String));
            }
            set
            {
                this.Set<string>(LASTSYNC_VAL, Convert.ToBase64String(value));
            }
        }

        public byte[] LastDownSyncShares
        {
            get
            {
                return Convert.FromBase64String(this.Get<string>(LASTSYNCSHARES_VAL, ZeroByteBase64String));
            }
            set
            {
                this.Set<string>(LASTSYNCSHARES_VAL, Convert.ToBase64String(value));
            }
        }

        /// <summary>
        /// This is read-only here. It is written only by CommitDownloadTime, from _downloadstart.
        /// </summary>
        public byte[] LastDownload
        {
            get
            {
                return Convert.FromBase64String(this.Get<string>(LASTDOWNLOAD_VAL, ZeroByteBase64String));
            }
        }

        public virtual bool DidShutdownCorrectly
        {
            get
            {
                // A missing marker reads as 0 and counts as a clean shutdown, so a fresh install
                // reports true.
                return (this.Get<int>(STARTUP_VAL, 0) == 0);
            }
        }

        public virtual long ThrottleBytesUp
        {
            get
            {
                // A stored throttle other than -1 is returned as is, including 0. Only when
                // nothing is stored is a limit derived from the connection speed and bandwidth
                // percentage.
                long num = this.Get<long>(THROTTLEBYTESUP_VAL, -1L);
                if (num == -1L)
                {
                    long num2 = this.Get<long>(CONNECTIONSPEEDUP_VAL, 0x40L);
                    if (num2 == 0L)
                    {
                        return 0L;
                    }
                    // The speed is divided by 8, multiplied by 1024 and scaled by a percentage
                    // strictly between 0 and 100, otherwise the result is 0. For example, a speed
                    // of 64 with 50% gives 64/8=8, then 8*1024=8192, then 8192*50/100=4096. With
                    // the default 100%, the result is 0.
                    num2 /= 8L;
                    num2 *= 0x400L;
                    int num3 = (int)this.Get<long>(UPLOADBANDWIDTH_VAL, 100L);
                    if ((num3 > 0) && (num3 < 100))
                    {
                        num = (num2 * num3) / 100L;
                    }
                    else
                    {
                        return 0L;
                    }
                }
                return num;
            }

            set
            {
                this.Set<long>(THROTTLEBYTESUP_VAL, value);
            }
        }

        public virtual long ThrottleBytesDown
        {
            get
            {
                long num = this.Get<long>(THROTTLEBYTESDOWN_VAL, -1L);
                if (num == -1L)
                {
                    // The same derivation as ThrottleBytesUp applies. The default speed 512 gives
                    // 512/8=64, then 64*1024=65536, so a 25% setting yields 16384.
                    long num2 = this.Get<long>(CONNECTIONSPEEDDOWN_VAL, 0x200L);
                    if (num2 == 0L)
                    {
                        return 0L;
                    }
                    num2 /= 8L;
                    num2 *= 0x400L;
                    int num3 = (int)this.Get<long>(DOWNLOADBANDWIDTH_VAL, 100L);
                    if ((num3 > 0) && (num3 < 100))
                    {
                        num = (num2 * num3) / 100L;
                    }
                    else
                    {
                        return 0L;
                    }
                }
                return num;
            }

            set
            {
                this.Set<long>(THROTTLEBYTESDOWN_VAL, value);
            }
        }

        public virtual bool AutoResolve
        {
            get
            {
                return this.Get<bool>(AUTORESOLVE_VAL, false);
            }
            set
            {
                this.Set<bool>(AUTORESOLVE_VAL, value);
            }
        }

        /// <summary>
        /// The stored integer is cast to ConflictResolutionType without validation. The defaults
        /// are 1 for sync conflicts and 3 for data conflicts.
        /// </summary>
        public virtual ConflictResolutionType ResolveSyncConflict
        {
            get
            {
                return (ConflictResolutionType) this.Get<int>(RESOLVESYNCCONFLICTS_VAL, 1);
            }
            set
            {
                this.Set<int>(RESOLVESYNCCONFLICTS_VAL, (int) value);
            }
        }

        public virtual ConflictResolutionType ResolveDataConflict
        {
            get
            {
                return (ConflictResolutionType) this.Get<int>(RESOLVEDATACONFLICTS_VAL, 3);
            }
            set
            {
                this.Set<int>(RESOLVEDATACONFLICTS_VAL, (int) value);
            }
        }

        public virtual bool DisableTransfer
        {
            get
            {
                return this.Get<bool>(DISABLETRANSFER_VAL, false);
            }
            set
            {
                this.Set<bool>(DISABLETRANSFER_VAL, value);
            }
        }

        public virtual bool AutoDownload
        {
            get
            {
                return this.Get<bool>(AUTODOWNLOAD_VAL, false);
            }
            set
            {
                this.Set<bool>(AUTODOWNLOAD_VAL, value);
            }
        }

        public byte[] PreSyncTime
        {
            get
            {
                return Convert.FromBase64String(this.Get<string>(PRESYNCTIME_VAL, ZeroByteBase64String));
            }
            // This writes only when no PreSyncTime is stored. Otherwise it logs an error and keeps
            // the old value, so DeletePreSyncTime or SetFinishedPreSync must run before a new
            // value can be set.
            set
            {
                if (PreSyncTime.Length==0)
                {
                    this.Set<string>(PRESYNCTIME_VAL, Convert.ToBase64String(value));
                    return;
                }
                Logging.LogError("Setting PreSyncTime not allowed");
            }
        }

        public virtual FileOpenOptions OpenOnlineFilePreference
        {
            get
            {
                // The value is stored as a short and cast to FileOpenOptions. The default is 3
                // when nothing is stored.
                return (FileOpenOptions)this.Get<short>(ONLINEPREF_VAL, 3);
            }
            set
            {
                this.Set<short>(ONLINEPREF_VAL, (short)value);
            }
        }

        public byte[] IntegritySyncTime
        {
            get
            {
                return Convert.FromBase64String(this.Get<string>(INTEGRITYTIME_VAL, ZeroByteBase64String));
            }
            // SetFinishedIntegritySync deletes this key, after which the getter returns an empty
            // array.
            set
            {
                this.Set<string>(INTEGRITYTIME_VAL, Convert.ToBase64String(value));
            }
        }

        public virtual string[] OnlineExcludedExts
        {
            get
            {
                // With nothing stored, this returns an empty array from the empty default. Set
                // stores the string[] directly, and Cast passes it through when it is read back as
                // object[].
                return this.GetArrayOf<string>(ONLINEEXT_VAL, new object[0]);
            }
            set
            {
                this.Set<string[]>(ONLINEEXT_VAL, value);
            }
        }

        public virtual string[] LocalExcludedExts
        {
            get
            {
                return this.GetArrayOf<string>(LOCALEXT_VAL, new object[0]);
            }
            set
            {
                this.Set<string[]>(LOCALEXT_VAL, value);
            }
        }

        public virtual bool StoreLocally
        {
            get
            {
                // This is stored as an integer, and only 1 reads as true. It defaults to true.
                return this.Get<int>(STOREOPTION_VAL, 1) == 1;
            }
            set
            {
                this.Set<int>(STOREOPTION_VAL, value?1:0);
            }
        }

        public virtual long OnlineLowerLimit
        {
            get
            {
                // The getter multiplies the stored number by 1024. The setter writes its argument
                // as given, without dividing. The other three limit properties work the same way.
                return this.Get<long>(ONLINELOWER_VAL, 0L) * 0x400L;
            }
            set
            {
                this.Set<long>(ONLINELOWER_VAL, value);
            }
        }

        public virtual long OnlineUpperLimit
        {
            get
            {
                return this.Get<long>(ONLINEUPPER_VAL, 0L) * 0x400L;
            }
            set
            {
                this.Set<long>(ONLINEUPPER_VAL, value);
            }
        }

        public virtual long LocalLowerLimit
        {
            get
            {
                return this.Get<long>(LOCALLOWER_VAL, 0L) * 0x400L;
            }
            set
            {
                this.Set<long>(LOCALLOWER_VAL, value);
            }
        }

        public virtual long LocalUpperLimit
        {
            get
            {
                return this.Get<long>(LOCALUPPER_VAL, 0L) * 0x400L;
            }
            set
            {
                this.Set<long>(LOCALUPPER_VAL, value);
            }
        }

        public bool ShowHashing
        {
            get
            {
                return this.Get<bool>(SHOWHASHING_VAL, false);
            }
            set
            {
                this.Set<bool>(SHOWHASHING_VAL, value);
            }
        }

        public bool FirstRun
        {
            get
            {
                return this.Get<bool>(FIRSTRUN_VAL, false);
            }
            set
            {
                this.Set<bool>(FIRSTRUN_VAL, value);
            }
        }
        public bool ClearUpload
        {
            get
            {
                return this.Get<bool>(CLEARUPLOAD_VAL, false);
            }
            set
            {
                this.Set<bool>(CLEARUPLOAD_VAL, value);
            }
        }

        /// <summary>
        /// DownloadConnections and UploadConnections read and write the same key, so setting either
        /// one changes what both return.
        /// </summary>
        public virtual int DownloadConnections
        {
            get
            {
                return this.Get<int>(CONNECTION_VAL, 1);
            }
            set
            {
                this.Set<int>(CONNECTION_VAL, value);
            }
        }

        public virtual int UploadConnections
        {
            get
            {
                return this.Get<int>(CONNECTION_VAL, 1);
            }
            set
            {
                this.Set<int>(CONNECTION_VAL, value);
            }
        }

        public virtual bool UseMultipleConnections
        {
            get
            {
                return this.Get<bool>(MULTITHREADED_VAL, true);
            }
            set
            {
                this.Set<bool>(MULTITHREADED_VAL, value);
            }
        }

        public virtual int BackupScanDelay
        {
            get
            {
                return this.Get<int>(SCANDELAY_VAL, 0x64);
            }
        }

        public int DirtyFileScanLastIndex
        {
            get
            {
                return this.Get<int>(DIRTY_SCAN_LAST_INDEX, 0);
            }
            set
            {
                this.Set<int>(DIRTY_SCAN_LAST_INDEX, value);
            }
        }

        public virtual bool ShowBackupOverlays
        {
            get
            {
                return this.Get<bool>(BACKUP_SHOW_OVERLAYS, true);
            }
            set
            {
                this.Set<bool>(BACKUP_SHOW_OVERLAYS, value);
            }
        }

        /// <summary>
        /// -1 marks that no scheduled time is stored. Otherwise the stored number is used as
        /// DateTime ticks.
        /// </summary>
        public virtual System.DateTime? ScheduledBackupScanTime
        {
            get
            {
                long ticks = this.Get<long>(BACKUP_SCHEDULED_TIME, -1L);
                return ((ticks == -1L) ? null : new System.DateTime?(new System.DateTime(ticks)));
            }
            set
            {
                // Assigning null deletes the key, so the getter returns null through the -1
                // default.
                if (value.HasValue)
                {
                    this.Set<long>(BACKUP_SCHEDULED_TIME, value.Value.Ticks);
                }
                else
                {
                    Del(BACKUP_SCHEDULED_TIME);
                }
            }
        }

        public virtual string[] BackupExcludedExtensions
        {
            get
            {
                // When nothing is stored, this returns the three default extensions, without
                // leading dots. Storing an empty array replaces them.
                return this.GetArrayOf<string>(BACKUP_EXCLUDED_EXTENSIONS, new object[] { "log", "dmg", "iso" });
            }
            set
            {
                this.Set<string[]>(BACKUP_EXCLUDED_EXTENSIONS, value);
            }
        }

        /// <summary>
        /// This always returns true, whether or not the key is actually stored.
        /// </summary>
        public bool DirtyFileScanLastIndexExists
        {
            get
            {
                return true;
            }
        }

        public bool ShouldMount
        {
            get
            {
                return this.Get<bool>(SHOULDMOUNT_VAL, true);
            }
            set
            {
                this.Set<bool>(SHOULDMOUNT_VAL, value);
            }
        }

        public virtual string[] LinkedAccounts
        {
            get
            {
                return this.GetArrayOf<string>(LINKEDACCOUNTS_VAL, new object[0]);
            }
            set
            {
                this.Set<string[]>(LINKEDACCOUNTS_VAL, value);
            }
        }

        public virtual bool FolderWatchersEnabled
        {
            get
            {
                return this.Get<bool>(WATCHERS_VAL, false);
            }
            set
            {
                this.Set<bool>(WATCHERS_VAL, value);
            }
        }

        public long BackupScanPeriod
        {
            get
            {
                return this.Get<long>(BACKUPSCANPERIOD_VAL, 0x36ee80L);
            }
            set
            {
                this.Set<long>(BACKUPSCANPERIOD_VAL, value);
            }
        }

        /// <summary>
        /// 0 marks that no full scan is stored, and the getter turns it into null. The setter
        /// stores 0 for null, so assigning null reads back as null.
        /// </summary>
        public System.DateTime? LastFullScan
        {
            get
            {
                System.DateTime? nullable = null;
                long num = this.Get<long>(LASTFULLSCAN_VAL, 0L);
                if (num != 0L)
                {
                    nullable = new System.DateTime?(new System.DateTime(num));
                }
                return nullable;
            }
            set
            {
                this.Set<long>(LASTFULLSCAN_VAL, ((value == null) ? ((long)0) : value.Value.Ticks));
            }
        }

        public bool BackupScanFiltering
        {
            get
            {
                return this.Get<bool>(BACKUPSCANFILTER_VAL, false);
            }
            set
            {
                this.Set<bool>(BACKUPSCANFILTER_VAL, value);
            }
        }

        /// <summary>
        /// The start and end defaults are fixed tick counts turned into DateTime values when
        /// nothing is stored. Both the backup scan window and the transfer filter window below use
        /// the same pair.
        /// </summary>
        public System.DateTime BackupScanStart
        {
            get
            {
                return new System.DateTime(this.Get<long>(BACKUPSCANSTART_VAL, 621355968000000000L));
            }
            set
            {
                this.Set<long>(BACKUPSCANSTART_VAL, value.Ticks);
            }
        }

        public System.DateTime BackupScanEnd
        {
            get
            {
                return new System.DateTime(this.Get<long>(BACKUPSCANEND_VAL, 621356831990590000L));
            }
            set
            {
                this.Set<long>(BACKUPSCANEND_VAL, value.Ticks);
            }
        }

        /// <summary>
        /// This always returns true and has no stored key.
        /// </summary>
        public virtual bool VSSDisabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// These two properties pass through to the static ones, which always return an empty
        /// string and 0.
        /// </summary>
        public string TransferServerAddress
        {
            get
            {
                return StaticTransferServerAddress;
            }
        }

        public int TransferServerPort
        {
            get
            {
                return StaticTransferServerPort;
            }
        }

        /// <summary>
        /// These delay settings are read-only here, so only values already in the store change
        /// them. 0xdbba0 is 900000, 0x3a98 is 15000, and StartupScanDelay's 0x2bf20 is 180000.
        /// </summary>
        public virtual int IdleWait
        {
            get
            {
                return this.Get<int>(IDLEWAIT_VAL, 0xdbba0);
            }
        }

        public virtual int IdleCheck
        {
            get
            {
                return this.Get<int>(IDLECHECK_VAL, 0x3a98);
            }
        }

        public virtual int IdleRebuildDelay
        {
            get
            {
                return this.Get<int>(IDLEREBUILD_VAL, 0);
            }
        }

        public virtual int BusyRebuildDelay
        {
            get
            {
                return this.Get<int>(BUSYREBUILD_VAL, 100);
            }
        }

        public virtual int IdleBackupScanDelay
        {
            get
            {
                return this.Get<int>(IDLEBACKUP_VAL, 1);
            }
        }

        public virtual int BusyBackupScanDelay
        {
            get
            {
                return this.Get<int>(BUSYBACKUP_VAL, 5);
            }
        }

        public virtual int IdleHashDelay
        {
            get
            {
                return this.Get<int>(IDLEHASH_VAL, 0);
            }
        }

        public virtual int BusyHashDelay
        {
            get
            {
                return this.Get<int>(BUSYHASH_VAL, 300);
            }
        }

        public virtual int IdleCommsDelay
        {
            get
            {
                return this.Get<int>(IDLECOMMS_VAL, 0);
            }
        }

        public virtual int BusyCommsDelay
        {
            get
            {
                return this.Get<int>(BUSYCOMMS_VAL, 20);
            }
        }

        public virtual int IdleTransferDelay
        {
            get
            {
                return this.Get<int>(IDLETRANSFER_VAL, 0);
            }
        }

        public virtual int BusyTransferDelay
        {
            get
            {
                return this.Get<int>(BUSYTRANSFER_VAL, 0);
            }
        }

        public virtual bool DelayHashWhenEmpty
        {
            get
            {
                return this.Get<bool>(DELAYHASH_VAL, false);
            }
        }

        public virtual int StartupScanDelay
        {
            get
            {
                return this.Get<int>(STARTUPSCANDELAY_VAL, 0x2bf20);
            }
        }

        /// <summary>
        /// This reads each delay through its property, so building the string also loads any
        /// uncached keys into the cache.
        /// </summary>
        public virtual string DelayTimes
        {
            get
            {
                return string.Format("DelayTimes - IdleWait {0}, IdleCheck {1}, IdleRebuildDelay {2}, BusyRebuildDelay {3}, IdleBackupScanDelay {4}, BusyBackupScanDelay {5}, IdleHashDelay {6}, BusyHashDelay {7}, DelayHashWhenEmpty {8}, IdleCommsDelay {9}, BusyCommsDelay {10}, StartupScanDelay {11}", new object[] { this.IdleWait, this.IdleCheck, this.IdleRebuildDelay, this.BusyRebuildDelay, this.IdleBackupScanDelay, this.BusyBackupScanDelay, this.IdleHashDelay, this.BusyHashDelay, this.DelayHashWhenEmpty, this.IdleCommsDelay, this.BusyCommsDelay, this.StartupScanDelay });
            }
        }
        public int ClientLimit
        {
            get { return clientLimit; }
            set { clientLimit = value; }
        }

        public int NasLimit
        {
            get { return nasLimit; }
            set { nasLimit = value; }
        }

        public bool TransferTimeFiltering
        {
            get
            {
                return this.Get<bool>(TRANSFERTIMEFILTER_VAL, false);
            }
            set
            {
                this.Set<bool>(TRANSFERTIMEFILTER_VAL, value);
            }
        }

        public System.DateTime TransferFilterStart
        {
            get
            {
                return new System.DateTime(this.Get<long>(TRANSFERFILTERSTART_VAL, 621355968000000000L));
            }
            set
            {
                this.Set<long>(TRANSFERFILTERSTART_VAL, value.Ticks);
            }
        }

        public System.DateTime TransferFilterEnd
        {
            get
            {
                return new System.DateTime(this.Get<long>(TRANSFERFILTEREND_VAL, 621356831990590000L));
            }
            set
            {
                this.Set<long>(TRANSFERFILTEREND_VAL, value.Ticks);
            }
        }

        public int LogBuffersize
        {
            get
            {
                // A negative stored size is replaced by 1. A stored 0 is returned unchanged.
                int i = this.Get<int>(LOGBUFFERSIZE_VAL, 0x1000);
                if (i < 0)
                {
                    return 1;
                }
                return i;
            }
            set
            {
                this.Set<int>(LOGBUFFERSIZE_VAL, value);
            }
        }

        public int StackWorkerDelay
        {
            get
            {
                int i = this.Get<int>(STACKWORKERDELAY_VAL, 0xc8);
                return i;
            }
        }

        /// <summary>
        /// The finalizer only clears the user name. The cache and fields are left to the garbage
        /// collector.
        /// </summary>
        ~Configuration()
        {
            this._username = null;
        }
    }

 
}
