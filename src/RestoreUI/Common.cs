/*
 * Shared helpers and data types for the restore UI: serialisable records for files, versions,
 * users and accounts, status enums, Windows shell icon flags, and static utilities. The registry
 * properties read per-user settings from HKEY_CURRENT_USER under Software\Gardalia and resolve the
 * user subkey through LastUsedUserName on each access, so every read queries the registry afresh.
 * The other helpers format byte counts, shorten paths, check hex hash strings, strip drive
 * prefixes and map exception types to localised messages. Credentials and the admin flag live in
 * process-wide static fields that callers set.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using Gardalia.Exceptions;

namespace RestoreUI
{
	public class Common
	{
        [Serializable()]
        public class File : ICloneable
        {
            public string ID;
            public string ParentID;
            public string Name;
			public bool Uploaded;
            public short Type;
			public string RowVersion;
            public string Path;
            public string SelectedFolderName;
            public DateTime TimeStamp;
            public int VersionNumber;
            public DateTime DeletedDate;
            
            public bool MarkedForRestore = false;
            public long DataID = 0 ;
            public long Size = 0 ;
            public bool IsRunningPC = false;
            public bool ShowDeleted = false;
            public bool Deleted = false;
            public bool IsDamaged = false;
            public List<File> Children = new List<File>();

            /// <summary>
            /// Joins Path, DirectorySeparatorChar and Name, so Path '/docs' and Name 'a.txt' give
            /// '/docs/a.txt'. The separator is a mutable static, so changing it affects every File.
            /// </summary>
            public string FullName { get { return string.Format("{0}{1}{2}", Path, DirectorySeparatorChar, Name); } }
            

            public object Clone()
            {
                // MemberwiseClone is shallow, so the clone shares the same Children list instance
                // as the original, and a child added to one shows in both.
                return MemberwiseClone();
            }

            public override string ToString()
            {
                return Name;
            }
        }

		[Serializable]
		public class Version
		{
            public long ID;
            public int VersionNumber;
            public DateTime? TimeStamp;
            public string Client;
            public long ClientID;
            public bool CurrentUpload;
            public bool CurrentVersion;
            public List<Version> Children = new List<Version>();
		}
        
        [Serializable]
        public class User
        {
            public long AccountId;
            public string Username;
            public string Password;
            public string Name;
        }

        [Serializable]
        public class Account
        {
            public int ID;
            public string FirstName;
            public string LastName;
            public short AccountType;
            public string Subdomain;
            public int BrandID;
            public short AccountStatus;
        }

        public enum FileRestoreStatus
        {
            Prompt,
            Always,
            Never,
            Newer
        }

        public enum RestoreResult
        {
            AllSucceeded = 1,
            BackupsExist = 2,
            AllFailed = 3,
            SomeFailed = 4
        }

		public const string GARDALIA_COMPUTERLIST = "11111111111111111111111111111111";
		public const int NAVIBAR_OPENBANDS = 5;
        public const int MAX_RETRYS = 4;

        public enum RestoreWatchStatus
        {
            None,
            Watched,
            WatchedWithExclusions,
            HasWatchedChildren,
            Excluded,
        }

        public enum RestoreStatus : short
        {
            NotSet = 0,
            Unknown = 1,
            Excluded = 2,
            Restored = 3,
            Restoring = 4,
            RestorePending = 5,
            NotRestored = 6,
        }

        public enum ObjectType
        {
            File = 1,
            Directory = 2,
            /// <summary>
            /// Container is an alias of Directory with the same value 2, so the two compare equal
            /// and a switch cannot list both.
            /// </summary>
            Container = Directory,
            All = 3,
        }
        
		#region api defines

		/// <summary>
		/// Flags for the Windows shell SHGetFileInfo call. SHGFI_LARGEICON is zero, so large icons
		/// result whenever SHGFI_SMALLICON is not set.
		/// </summary>
		public const uint SHGFI_ICON = 0x100;
		public const uint SHGFI_LARGEICON = 0x0;    // 'Large icon
		public const uint SHGFI_SMALLICON = 0x1;    // 'Small icon
        public const uint SHGFI_ADDOVERLAYS = 0x20; // Applies an overlay icon to files and shortcuts.
        public const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        /// <summary>
        /// Shares the value 0x10 with SHGFI_USEFILEATTRIBUTES, but it is a file attribute, not an
        /// SHGFI flag.
        /// </summary>
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
		#endregion
		
		public const string DEBUG_DIRECTORY = @"\Gardalia Restore";
		
		

        /// <summary>
        /// Public and writable, unlike the constants, and FullName reads it on every call.
        /// </summary>
        static public string DirectorySeparatorChar = "/";

		#region base
		private const string BASE_KEY			= @"Software\Gardalia";
		private const string LASTUSER_val		= "LastUsedUserName";
		private const string CACHENAME_val		= "CacheName";
		private const string CLIENTIDENT_val	= "ClientIdent";
		private const string DRIVE_val			= "Drive";
		#endregion

		#region users
		private const string USERS_KEY = "Users";
		#endregion

		private const string PASSWORD_val		= "Password";
		private const string LOCALLOWER_val		= "LocalLowerLimit";
		private const string LOCALUPPER_val		= "LocalUpperLimit";
	

		/// <summary>
		/// Process-wide values with no locking, so every caller sees whatever was last assigned.
		/// </summary>
		static private bool isAdminUser;
		static private string username;
		static private string password;
		public static bool IsAdminUser { get { return isAdminUser; } set { isAdminUser = value; } }
		public static string Username { get { return username; } set { username = value; } }
		public static string Password { get { return password; } set { password = value; } }

		#region app settings methods
		public static string ClientIdent
		{
			get
			{
				// Per-user settings are read under Software\Gardalia\Users\<last user>. When no
				// last user is stored, the key path ends in an empty segment.
				return (string) GetRegistryValue(Microsoft.Win32.Registry.CurrentUser, string.Format(@"{0}\{1}\{2}",BASE_KEY,USERS_KEY,LastUsedUserName), CLIENTIDENT_val, string.Empty);
			}
		}

		public static string LastUsedUserName
		{
			get
			{
				// Read from the base key itself rather than a user subkey. The per-user properties
				// call it on every access.
				return (string) GetRegistryValue(Microsoft.Win32.Registry.CurrentUser, BASE_KEY, LASTUSER_val, string.Empty);
			}
		}

		public static string CacheName
		{
			get
			{
				return (string) GetRegistryValue(Microsoft.Win32.Registry.CurrentUser, string.Format(@"{0}\{1}\{2}",BASE_KEY,USERS_KEY,LastUsedUserName), CACHENAME_val, "");
			}
		}
		
		public static string DriveLetter
		{
			get
			{
				// Uses the same per-user subkey as ClientIdent and falls back to 'L:' when no
				// drive value is stored.
				return (string) GetRegistryValue(Microsoft.Win32.Registry.CurrentUser, string.Format(@"{0}\{1}\{2}",BASE_KEY,USERS_KEY,LastUsedUserName), DRIVE_val, "L:");
			}
		}
		#endregion

        public static string ReadableExceptionMessage(Exception exc)
        {
            // The exception's own message is kept unless a branch below matches. The checks run in
            // order, so the first matching type decides the text.
            string st = exc.Message;

            if (exc is NullReferenceException)
            {
                st = Localisation.LocalisationManager.GetString("Common_Exception_NullReference");
            }
            else if (exc is SocketException)
            {
                st = Localisation.LocalisationManager.GetString("Common_Exception_Socket");
            }
            else if (exc is HandshakeException)
            {
                st = Localisation.LocalisationManager.GetString("Common_Exception_Handshake");
            }
            else if (exc is TransmissionFailedException)
            {
                st = Localisation.LocalisationManager.GetString("Common_Exception_TransmissionFailed");
            }
            else if (exc is GardaliaException)
            {
                st = Localisation.LocalisationManager.GetString("Common_Exception_Gardalia");
            }
            else if (exc is System.IO.FileNotFoundException || exc is System.IO.DirectoryNotFoundException)
            {
                st = Localisation.LocalisationManager.GetString("Common_Exception_Volume");
            }


            return st;
        }

		public static string StripDrivePrefix( string Path )
		{
			string restorePath = string.Empty;
			// Strings shorter than two characters are returned unchanged, and a drive path such as
			// 'C:\data\a.txt' returns '\data\a.txt'.
			if ( Path.Length < 2 )
			{
				return Path;
			}
			if ( Path[1] == ':' )
			{
				restorePath = Path.Substring(2, Path.Length - 2);
			}
			return restorePath;
		}

		public static string GetLiveIp()
		{
			try
			{
				// The key is opened read-only from HKEY_LOCAL_MACHINE. A missing key, a non-string
				// Server value or any exception returns the built-in fallback host name.
				using ( RegistryKey installedVersionKeySubkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GARDALIA\Network", false) )
				{
					if(installedVersionKeySubkey == null)
						return "app.syncservice.example";
            	
					string r = installedVersionKeySubkey.GetValue("Server", "") as string;
					if(r == null)
						return "app.syncservice.example";
					return r;
				}
			}
			catch
			{
				return "app.syncservice.example";
			}
		}

		/// <summary>
		/// The thresholds are binary (1024, 1048576, 1073741824), and '##.##' drops trailing zeros,
		/// so 1536 gives '1.5 kb' and 2147483648 gives '2 GB'. Counts under 1024 are printed raw,
		/// e.g. '512 Bytes', while zero or negative counts give an empty string.
		/// </summary>
		public static string GetFileSize( double byteCount )
		{
			string size = "0 Bytes";
			if ( byteCount >= 1073741824.0 )
				size = String.Format("{0:##.##}", byteCount / 1073741824.0) + " GB";
			else if ( byteCount >= 1048576.0 )
				size = String.Format("{0:##.##}", byteCount / 1048576.0) + " MB";
			else if ( byteCount >= 1024.0 )
				size = String.Format("{0:##.##}", byteCount / 1024.0) + " kb";
			else if ( byteCount > 0 && byteCount < 1024.0 )
				size = byteCount.ToString() + " Bytes";
			else
				size = string.Empty;
			return size;
		}

		public static string GetFileSizeAllowingZero( double byteCount )
		{
			// Covers the zero case that GetFileSize turns into an empty string; negative counts
			// still give an empty string.
			if(byteCount == 0)
				return "0 Bytes";
			else
				return GetFileSize(byteCount);
		}

        public static string ChopString(string Path, int MaxLength, int EndMax)
        {
            string st = Path;
            // Keeps the first MaxLength - EndMax characters and the last EndMax, so the result is
            // MaxLength + 3 long. For example, a 14-character path with MaxLength 10 and EndMax 3
            // becomes its first 7 characters, '...', and its last 3. EndMax must not exceed
            // MaxLength.
            if (Path.Length > MaxLength)
            {
                st = Path.Substring(0, MaxLength - EndMax) + "..." + Path.Substring(Path.Length - EndMax, EndMax);
            }
            return st;
        }

		public static bool HashIsLegal(string hash)
		{
            // Only '0'-'9', 'A'-'F' and 'a'-'f' are accepted, because a character is rejected only
            // when it falls outside all three ranges. An empty string passes.
            foreach (char c in hash)
			{
                if (c <= '/' || c >= ':')
                    if (c <= '@' || c >= 'G')
                        if (c <= '`' || c >= 'g') return false;
			}
			return true;
		}

		private static string GetChar(int c)
		{
			// Converts 0-15 to one hex digit. Any value under 10, negatives included, comes back
			// as its decimal text, and values above 15 give '0'.
			if (c < 10) return c.ToString();
			switch (c)
			{
				case 10:
					return "A";
				case 11:
					return "B";
				case 12:
					return "C";
				case 13:
					return "D";
				case 14:
					return "E";
				case 15:
					return "F";
				default:
					return "0";
			}
		}

		private static string GetExitFailure(int ExitCode)
		{
			// Exit codes 0 to -5 have fixed English descriptions, and any other code gives
			// 'Unknown'.
			switch (ExitCode)
			{
				case 0:
					return "No Error";
				case -1:
					return "No Username supplied";
				case -2:
					return "No Password supplied";
				case -3:
					return "Authentication Failure";
				case -4:
					return "Failed to set up client";
				case -5:
					return "Error during presync";
			}

			return "Unknown";
		}
		
		private static object GetRegistryValue(RegistryKey regkey, string subkey, string valName, object defaultval)
		{
			// CreateSubKey creates the key when it is missing, so reading a setting can leave an
			// empty key behind. Any error from GetValue returns defaultval, and the finally block
			// closes the key either way.
			RegistryKey rk = regkey.CreateSubKey(subkey);

		    if (rk == null)
		        return defaultval;
            try
		    {
		        return rk.GetValue(valName, defaultval);
		    }
		    catch
		    {
                return defaultval;
		    }
		    finally
		    {
		        rk.Close();
		    }
		}


        public static List<KeyValuePair<string, string>> GetUsers()
        {
            List<KeyValuePair<string, string>> bucket = new List<KeyValuePair<string, string>>();

            return bucket;
        }
	}

    public class ScanCompleteEventArgs
    {
        public ScanCompleteEventArgs()
        {
        }
    }

    public class FileDownloadChunkEventArgs
    {
        public Common.File File { get; set; } //this may provide insufficient context when used in conjunction with dragdrop
        public long TotalFileSize { get; set; }
        public long TotalBytesLoaded { get; set; }
        public long BytesLoaded { get; set; }
        public byte[] Data { get; set; }
        public bool IsError { get; set; }
        

        public FileDownloadChunkEventArgs()
        {
        }

        public override string ToString()
        {
            // Reports this chunk's BytesLoaded against TotalFileSize; TotalBytesLoaded is not
            // shown.
            return string.Format("Downloaded {0} of {1}.", BytesLoaded, TotalFileSize);
        }
    }
}
