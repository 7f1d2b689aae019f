using Gardalia.Interfaces;
using Gardalia.Mac;
using LanveVan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Gardalia.Mac
{
	/// <summary>
	/// Static entry points between the managed client and the native Mac host. Members marked
	/// InternalCall are implemented by the host and must be registered through the Mono embedding
	/// API before they are first called. The public static methods are called by the host and turn
	/// managed exceptions into logged errors and return codes.
	/// </summary>
	public class Facade
	{
		#region Status Monitor

		#region SHA256 Calculation

		/// <summary>
		/// Starts a Sha256 calculation thread with the specified identifier.
		/// The work blocks will be provided by Sha256Update(identifier, buffer, offset, size).
		/// The calculation either via Sha256End(identifier) or 
		/// Sha256Abort(identifier) if the operation should be
		/// abandonned.
		/// </summary>
		/// <param name="identifier">Identifier.</param>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void Sha256Start(ulong identifier);

		/// <summary>
		/// Sha256Update(ulong identifier, IntPtr buffer, long offset, long size)
		/// Provides a work block to provide to the Sha256 algorithm previously
		/// initialised by Sha256Start(ulong identifier).
		/// </summary>
		/// <param name="identifier">Identifier.</param>
		/// <param name="buffer">Buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="size">Size.</param>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void Sha256Update(ulong identifier, IntPtr buffer, long offset, long size);
		
		/**
		 * Sha256GetContext(ulong identifier, out byte[] outContext104)
		 * Retrieves a Sha256 digest context to suspend calculation of the digest at
		 * the current time.  After a successful call to this function, no other
		 * functions may be called with the given identifier: Sha256SetContext(identifier, context104)
		 * must be called to resume calculations on the context.  The only exception to this
		 * behaviour is Sha256Abort(identifier), which may be called before performing a successful
		 * call to Sha256SetContext(identifier, context104).
		 * @param uint32 identifier The identifier for the hash calculation.
		 * @param array outContext104 The context store - must be at least 104 bytes in 
		   length.  At least 104 bytes are guaranteed to be written by to outContext104 if the retrieval succeeds.
		 * @return uint32 Returns 0xffffffff on failure or a valid status value if successful.
		**/
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		[return: MarshalAs (UnmanagedType.U4)]
		public extern static UInt32 __Sha256GetContext(UInt64 identifier, IntPtr outContext104);
		
		/**
		 * Sha256SetContext(ulong identifier, byte[] context104)
		 * Sets a new context with the given identifier.  The next function
		 * call should either be Sha256Finish(identifier) or Sha256Abort(identifier).
		 * @param uint32 identifier The identifier for the hash calculation.
		 * @param array context104 The context to use for initializing the SHA-256 algorithm.
		 *        Must be at least 104 bytes in length.
		 * @return uint32 Returns 0xffffffff on failure or a valid status value if successful.
		 **/
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		[return: MarshalAs (UnmanagedType.U4)]
		public extern static UInt32 __Sha256SetContext(UInt64 identifier, IntPtr context104);

		/// <summary>
		/// Copies the 104-byte context of a running hash out of the host; false on failure.
		/// </summary>
		public static bool Sha256GetContext(ulong identifier, out byte[] outContext104)
		{
			outContext104 = new byte[104];
			GCHandle pin = GCHandle.Alloc(outContext104, GCHandleType.Pinned);
			try
			{
				return __Sha256GetContext(identifier, pin.AddrOfPinnedObject()) != 0xffffffff;
			}
			finally
			{
				pin.Free();
			}
		}

		/// <summary>
		/// Resumes a hash in the host from a context taken by Sha256GetContext; false on failure.
		/// </summary>
		public static bool Sha256SetContext(ulong identifier, byte[] context104)
		{
			if (context104 == null || context104.Length < 104) return false;
			GCHandle pin = GCHandle.Alloc(context104, GCHandleType.Pinned);
			try
			{
				return __Sha256SetContext(identifier, pin.AddrOfPinnedObject()) != 0xffffffff;
			}
			finally
			{
				pin.Free();
			}
		}

		/// <summary>
		/// Sha256Abort(ulong identifier)
		/// Stops the processing of a Sha256 digest on the given identifier.
		/// Must be called on all suspended calculations (i.e. when 
		/// calculateSha256Suspend(Job job) was called on the given
		/// job instance).
		/// </summary>
		/// <param name="identifier">Identifier.</param>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void Sha256Abort(ulong identifier);

		/// <summary>
		/// Sha256Finish(ulong identifier)
		/// Finalises the Sha256 digest with the given identifier and 
		/// returns the result on success as a Hex-encoded Sha256 byte
		/// array.
		/// </summary>
		/// <param name="identifier">Identifier.</param>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static string Sha256Finish(ulong identifier);

		#endregion

		#region Crc32 Calculation

		/// <summary>
		/// Starts a Crc32 block calculation.
		/// </summary>
		/// <returns>The Crc32 seed value («initial value») for a given X.25/Y-Modem Crc32 calculation.</returns>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt32 Crc32Start();

		/// <summary>
		/// Provides a work block to update the Crc32 value by accepting a block of data.
		/// </summary>
		/// <returns>The Crc32 value.</returns>
		/// <param name="crc32">The Crc32 seed value («initial value») for a given X.25/Y-Modem Crc32 calculation.</param>
		/// <param name="buffer">Byte array.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="length">Length.</param>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt32 Crc32Update(UInt32 crc32, IntPtr buffer, ulong offset, ulong length);

		/// <summary>
		/// Finishes the Crc32 calculation by providing the final Crc32 value, returning
		/// the popped Int32.  The returned value then is the final Crc32 of the whole
		/// calculation as provided by the Crc32Update (via gateway method Crc32Update(Int32 crc32, IntPtr buffer, ulong offset, ulong length)).
		/// </summary>
		/// <returns>The Crc32 value.</returns>
		/// <param name="crc32">The value of the last Crc32 state.</param>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt32 Crc32Finish(UInt32 crc32);
		#endregion

		/// <summary>
		/// Reports queue length together with the transfer position and total size, in the same
		/// form as the briefcase queue callbacks below.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupUploadQueueCountChanged(Int32 count, Int64 position, Int64 size);
		#region FileAPI Extension

		/// <summary>
		/// Starts a file search in the host. The find functions below take the search handle and
		/// FileAPIFindClose releases it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static Int32 FileAPIFindFirstFile(string path, string mask);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static Int32 FileAPIFindNextFile(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static string FileAPIFindFileFilename(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static string FileAPIFindFileAlternateFilename(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt32 FileAPIFindFileAttributes(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt64 FileAPIFindFileGetFileSize(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt64 FileAPIFindFileGetCreationFileTime(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt64 FileAPIFindFileGetLastAccessFileTime(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static UInt64 FileAPIFindFileGetLastModificationFileTime(IntPtr handle);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static Int32 FileAPIFindClose(IntPtr handle);

		#endregion FileAPI Extension

		#region FileDescriptor Extension

		/// <summary>
		/// Duplicates a descriptor in the host. Each descriptor obtained this way should be
		/// released through FileDescriptorClose.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		[return: MarshalAs (UnmanagedType.I4)]
		public extern static Int32 FileDescriptorDup();

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void FileDescriptorClose([MarshalAs (UnmanagedType.I4)] Int32 handle);

		#endregion FileDescriptor Extension

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void FileSystemChangedNotification(string path);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void PreSyncStarted();

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void PreSyncSetTotalItems(UInt64 itemCount);
				
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void PreSyncItemCompleted(UInt64 itemCount);
				
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void PreSyncFinished();
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void IntegrityCheckSetProgress(UInt32 percent);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseDownloadQueueCountChanged(Int32 count, Int64 position, Int64 size);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseUploadQueueCountChanged(Int32 count, Int64 position, Int64 size);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseSetStatusLabel(string text, int state, int count);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupSetStatusLabel(string text, int state, int count);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void GeneralSetStatusLabel(string text, int state);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseSetUpload(string path, string identifier, int itemsCount);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseSetDownload(string path, string identifier, int itemsCount);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupSetUpload(string path, string identifier, int itemsCount);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseUploadProgressChanged(string path, string identifier, int percent, string details);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseDownloadProgressChanged(string path, string identifier, int percent, string details);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupUploadProgressChanged(string path, string identifier, int percent, string details);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseUploadFinished(string path, string identifier, Int64 size, int didComplete, int reason);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseDownloadFinished(string path, string identifier, Int64 size, int didComplete, int reason);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupUploadFinished(string path, string identifier, Int64 size, int didComplete, int reason);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupSetScanDetails(string rootPath, string lastScan, string nextScan, string currentDirectory, int hashQueueCount);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BriefcaseSetLastOperations(string[] lastOperations, int queueCount);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void BackupSetLastOperations(string[] lastOperations, int queueCount);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void LogVerbose(string message);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void LogDetail(string message);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void LogNormal(string message);
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void LogError(string message);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static Int32 GetSystemIdleTime();
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void ThreadSetName(string name);

		/// <summary>
		/// The type number uses the same numbering as ConfigurationValueType in
		/// SettingsInvalidateCache. defaultValue is what the caller gets when the key has no stored
		/// value.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static object SettingGet(Int32 type, string username, string key, object defaultValue);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void SettingSet(Int32 type, string username, string key, object value);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void SettingDelete(Int32 type, string username, string key);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static object ConfigGet(string key);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void ConfigSet(string key, object value);
		
		#endregion Status Monitor

		#region libMacWrappers specific extension methods

		/// <summary>
		/// Implemented by the host and reached through SocketSetSocketOptionNOSIGPIPE.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		private extern static void __SocketSetSocketOptionNOSIGPIPE(IntPtr handle);

		/// <summary>
		/// The byte is 1 or 0. Call ShowErrorDialog rather than this.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		private extern static void __ShowErrorDialog(string message, byte runIntegrityCheck);
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void ShowConflictDialog();
		
		/// <summary>
		/// The key names are set by AddConflict, and the host reads them.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void __AddConflict(Dictionary<string, object> conflictDictionary);

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern static void ShowNotification(string message, int toolTipIcon);

		#endregion libMacWrappers specific extension methods

		#region Mac service facade methods

		private static LanveVan.Filesystem FileSystem()
		{
			// Assumes a user session exists and that its file system is the concrete client
			// Filesystem. Otherwise the cast or the member access throws, and the MacFUSE wrappers
			// log that as an error.
			return (LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem;
		}

		#region MacFUSE

		public static string[] MacFUSEGetContentsOfDirectory(string path)
		{
			// Stays null when the listing throws, so the host must treat null as a failure, not as
			// an empty folder.
			string[] contents = null;
			try
			{
				contents = FileSystem().MacFUSE_GetContentsOfDirectory(path);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEGetContentsOfDirectory(Path {0}) -> {1}\r\n{2}", path, contents, ex);
			}
			return contents;
		}

		public static int MacFUSEGetFileAttributes(string path, out ulong creationUnixTimestamp, out ulong modificationUnixTimestamp, out long size, out int isDirectory, out int posixPermissions)
		{
			// Every out value is set before the call, so the host gets defined values (zeros and
			// -1) even when the file system throws.
			int ret = -1;
			creationUnixTimestamp = 0;
			modificationUnixTimestamp = 0;
			size = 0;
			isDirectory = 0;
			posixPermissions = 0;
			try
			{
				ret = FileSystem().MacFUSE_GetFileAttributes3(path, out creationUnixTimestamp, out modificationUnixTimestamp, out size, out isDirectory, out posixPermissions);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEGetFileAttributes(Path {1}, CreationUnixTimestamp {2}, ModificationUnixTimestamp, Size {3}, IsDirectory {4}, PosixPermissions {5}) -> {6}\r\n{7}", path, creationUnixTimestamp, modificationUnixTimestamp, size, isDirectory, posixPermissions, ret, ex);
			}
			return ret;
		}

		public static int MacFUSEGetFileSyncStatus(string path)
		{
			int ret = 0;
			try
			{
				// The path is normalized first, so the lookup uses the same form the metadata
				// handler stores. If the lookup or the record fails, the exception is logged and
				// the mask stays 0.
				var f = Startup.UserSession.MetadataHandler.GetFileDataByPath(Gardalia.Interfaces.FilesystemBase.NormalizeFilename(path));
				// Builds a bit mask for the host: 1 means uploading, 2 downloading and 4 changed.
				// For example, a file that is uploading and has changed gives 1 | 4 = 5.
				ret |= f.Uploading ? 1 : 0;
				ret |= f.Downloading ? 2 : 0;
				ret |= f.HasChanged ? 4 : 0;
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEGetFileSyncStatus(Path {0}) -> {1}\r\n{2}", path, ret, ex);
			}
			return ret;
		}

        public static int MacFUSECreateItemAtPath(string path, uint desiredAccess, uint fileAttributes, uint shareMode)
        {
            // -1 is returned whenever the file system call throws. Otherwise the file system's own
            // result is passed back unchanged.
            int ret = -1;
            try
            {
                ret = FileSystem().MacFUSE_CreateFile(path, desiredAccess, fileAttributes, shareMode);
            }
            catch (Exception ex)
            {
                Logging.LogError("Facade.MacFUSECreateItemAtPath(Path {0}, DesiredAccess {1}, FileAttributes {2}, ShareMode {3}) -> {4}\r\n{5}", path, desiredAccess, fileAttributes, shareMode, ret, ex);
            }
            return ret;
        }

		/// <summary>
		/// Reads the file at path.
		/// </summary>
		/// <returns>The file at path.</returns>
		/// <param name="path">Path.</param>
		/// <param name="handle">Handle.</param>
		/// <param name="buffer">Buffer.</param>
		/// <param name="size">Size.</param>
		/// <param name="offset">Offset.</param>
		public static int MacFUSEReadFileAtPath(string path, int handle, IntPtr buffer, UInt64 size, UInt64 offset)
		{
			int ret = -1;
			try
			{
                // A zero-byte request returns 0 at once, without taking a pooled buffer or calling
                // the file system.
                if (size > 0)
                {
    				// The pooled buffer is sized from the requested byte count, so size must fit
    				// in an int. It goes back to the pool once the read has finished.
    				byte[] buf = BytesPool64k.DequeueBytes((int)size);
    				if ((ret = FileSystem().MacFUSE_ReadFile(path, handle, ref buf, size, offset)) > 0)
    				{
    					// Only the bytes actually read are copied into the native buffer, and only
    					// when the count is positive. A zero or negative result leaves the buffer
    					// untouched and is passed back to the host as it is.
    					Marshal.Copy(buf, 0, buffer, ret);	
    				}
    				BytesPool64k.EnqueueBytes(buf);
    			}
                else
                {
                    ret = 0;
                }
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEReadFileAtPath(Path {0}, Handle {1}, Buffer {2}, Size {3}, Offset {4}) -> {5}\r\n{6}", path, handle, buffer, size, offset, ret, ex);
			}
			return ret;
		}
		public static int MacFUSEWriteFile(string path, int handle, IntPtr buffer, UInt64 size, UInt64 offset)
		{
			int ret = -1;
			try
			{
                // A zero-byte write returns 0 without reaching the file system.
                if (size > 0)
                {
    				byte[] buf = BytesPool64k.DequeueBytes((int)size);
    				// The whole native block is copied into a managed buffer before the write,
    				// because the file system call takes a byte array rather than a pointer.
    				Marshal.Copy(buffer, buf, 0, (int)size);
    				ret = FileSystem().MacFUSE_WriteFile(path, handle, buf, size, offset);
    				BytesPool64k.EnqueueBytes(buf);
    			}
                else
                {
                    ret = 0;
                }
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEWriteFile(Path {0}, Handle {1}, Buffer {2}, Size {3}, Offset {4}) -> {5}\r\n{6}", path, handle, buffer, size, offset, ret, ex);
			}
			return ret;
		}

		public static int MacFUSEWriteOnlineFile(string path, int handle, string identifier)
		{
			// -1 signals an exception. Note that the file system call takes the handle before the
			// path.
			int ret = -1;
			try
			{
				ret = FileSystem().MacFUSE_WriteOnlineFile(handle, path, identifier);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEWriteOnlineFile(Path {0}, Handle {1}, Identifier {2}) -> {3}\r\n{4}", path, handle, identifier, ret, ex);
			}
			return ret;
		}

		public static void MacFUSECloseFile(string path, int handle)
		{
			try
			{
				FileSystem().MacFUSE_CloseFile(path, handle);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSECloseFile(Path {0}, Handle {1})\r\n{2}", path, handle, ex);
			}
		}

		public static int MacFUSESetAttributesOfItemAtPath(string path, int handle, ulong creationUnixTimestamp, ulong lastModificationUnixTimestamp, long fileSize)
		{
			int ret = -1;
			try
			{
				ret = FileSystem().MacFUSE_SetFileAttributes2(path, handle, creationUnixTimestamp, lastModificationUnixTimestamp, fileSize);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSESetAttributesOfItemAtPath(Path {1}, CreationUnixTimestamp {2}, LastModificationUnixTimestamp {3}, FileSize {4}) -> {5}\r\n{6}", ret, path, creationUnixTimestamp, lastModificationUnixTimestamp, fileSize, ret, ex);
			}
			return ret;
		}

        public static int MacFUSEOpenFileAtPath(string path, uint desiredAccess, uint fileAttributes, uint shareMode)
        {
            int ret = -1;
            try
            {
                ret = FileSystem().MacFUSE_OpenFile(path, desiredAccess);
            }
            catch (Exception ex)
            {
                Logging.LogError("Facade.MacFUSEOpenFileAtPath(Path {0}, DesiredAccess {1}, FileAttributes {2}, ShareMode {3}) -> {4}\r\n{5}", path, desiredAccess, fileAttributes, shareMode, ret, ex);
            }
            return ret;
        }

		public static int MacFUSEMoveItemAtPath(string source, string destination)
		{
			int ret = -1;
			try
			{
				ret = FileSystem().MacFUSE_RenameOrMoveFile(source, destination);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSEMoveItemAtPath(Source {0}, Destination {1}) -> {2}\r\n{3}", source, destination, ret, ex);
			}
			return ret;
		}

		public static int MacFUSERemoveItemAtPath(string path)
		{
			int ret = -1;
			try
			{
				ret = FileSystem().MacFUSE_DeleteFile(path);
			}
			catch (Exception ex)
			{
				Logging.LogError("Facade.MacFUSERemoveItemAtPath(Path {0}) -> {1}\r\n{2}", path, ret, ex);
			}
			return ret;
		}
		
		#endregion

		#region Filesystem status

		public static void DidMount(string path)
		{
		}
		public static void DidUnmount(string path)
		{
			// Only acts when a user session exists. With no session, an unmount is ignored.
			if (LanveVan.Startup.UserSession != null)
			{
				LanveVan.Startup.UserSession.AbortBackupAtPath(path);
			}
		}

		public static void SettingsInvalidateCache(int type, string username, string valueName)
		{
			// The type number from the host is cast straight to ConfigurationValueType, so both
			// sides must use the same numbering.
			if (LanveVan.Startup.UserSession != null)
			{
				((LanveVan.Configuration)LanveVan.Startup.UserSession.Config).InvalidateSettingCache((ConfigurationValueType)type, username, valueName);
			}
		}

		public static void SettingsClearCache()
		{
			if (LanveVan.Startup.UserSession != null)
			{
				((LanveVan.Configuration)LanveVan.Startup.UserSession.Config).ClearSettingCache();
			}
		}

		public static void RebuildChangeStack()
		{
			if (LanveVan.Startup.UserSession != null)
			{
				LanveVan.Startup.UserSession.RebuildChangeStack(true);
			}
		}

		public static void GCCollect() { GC.Collect(); }

		public static IDictionary<string, object> GetSummaryStats()
		{
			// Without a user session the host gets an empty dictionary, not null, so it must allow
			// for every key being absent.
			if (LanveVan.Startup.UserSession == null)
				return new Dictionary<string, object>();

			Dictionary<string, object> ret = new Dictionary<string, object>();
			Int64 backupUploadPosition, backupUploadTotal, briefcaseUploadPosition, briefcaseUploadTotal;
			int uploadCount, downloadCount, backupCount, backupUploadCount;
			SyncState backupState, briefcaseState;
			LanveVan.Startup.UserSession.GetSummaryStats(out backupUploadPosition, out backupUploadTotal, out briefcaseUploadPosition, out briefcaseUploadTotal, out uploadCount, out downloadCount, out backupCount, out backupUploadCount, out backupState, out briefcaseState);

			string rootPath, currentFolder;
			DateTime? lastScan, nextScan;
			LanveVan.Startup.UserSession.StatusGetScanDetails(out rootPath, out lastScan, out nextScan, out currentFolder);	

			// These key names are read by the native side. Renaming any of them breaks the host.
			ret.Add("backupUploadPosition", backupUploadPosition);
			ret.Add("backupUploadTotal", backupUploadTotal);
			ret.Add("briefcaseUploadPosition", briefcaseUploadPosition);
			ret.Add("briefcaseUploadTotal", briefcaseUploadTotal);
			ret.Add("uploadCount", uploadCount);
			ret.Add("downloadCount", downloadCount);
			ret.Add("backupCount", backupCount);
			ret.Add("backupUploadCount", backupUploadCount);
			// Enum values are sent as int so the host can read them as plain numbers.
			ret.Add("backupState", (int)backupState);
			ret.Add("briefcaseState", (int)briefcaseState);
			ret.Add("rootpath", rootPath);
			// Scan times are converted to UTC before they cross to the host. A missing time stays
			// null rather than becoming a default date.
			ret.Add("lastscan", lastScan == null ? (DateTime?)null : lastScan.Value.ToUniversalTime());
			ret.Add("nextscan", nextScan == null ? (DateTime?)null : nextScan.Value.ToUniversalTime());
			ret.Add("currentfolder", currentFolder);
			return ret;
		}

		public static void StatusMonitorUpdate()
		{
			LanveVan.Startup.StatusMonitorTimerUpdate();
		}

		public static IDictionary<string, object> BriefcaseUploadQueueItemAt(int index)
		{
			// These queue lookups return null when there is no user session, and also when the
			// item is not a SyncObject.
			return (LanveVan.Startup.UserSession == null) ? null : __SyncObjectToDictionary(LanveVan.Startup.UserSession.SynchronisationHandler.GetBriefcaseUploadQueueItemAt(index) as Gardalia.Synchronisation.SyncObject);
		}
		public static IDictionary<string, object> BriefcaseDownloadQueueItemAt(int index)
		{
			return (LanveVan.Startup.UserSession == null) ? null : __SyncObjectToDictionary(LanveVan.Startup.UserSession.SynchronisationHandler.GetBriefcaseDownloadQueueItemAt(index) as Gardalia.Synchronisation.SyncObject);
		}
		public static IDictionary<string, object> BackupUploadQueueItemAt(int index)
		{
			return (LanveVan.Startup.UserSession == null) ? null : __SyncObjectToDictionary(LanveVan.Startup.UserSession.SynchronisationHandler.GetBackupUploadQueueItemAt(index) as Gardalia.Synchronisation.SyncObject);
		}

		public static IDictionary<string, object> LanTransferQueueItemAt(int index)
		{
			return (LanveVan.Startup.UserSession == null) ? null : __SyncObjectToDictionary(LanveVan.Startup.UserSession.SynchronisationHandler.GetLanTransferQueueItemAt(index) as Gardalia.Synchronisation.SyncObject);	
		}
		private static IDictionary<string, object> __SyncObjectToDictionary(Gardalia.Synchronisation.SyncObject syncObject)
		{
			// Stays null when the object is null, is not a data transfer object, or has no path.
			// The host has to handle a null entry.
			IDictionary<string, object> ret = null;
			if (syncObject != null)
			{
				IDataTransferObject dataTransferObject = syncObject as IDataTransferObject;
				if (dataTransferObject != null)
				{
					// Any direction other than Up or Down is reported as "None".
					string direction = "None";
					switch (syncObject.Direction)
					{
					case SyncDirection.Up:
						// Uploads are split so the host can tell a partial transfer ("Up_Partial")
						// from a full one ("Up").
						direction = dataTransferObject.IsPartialTransfer ? "Up_Partial" : "Up";
						break;
						
					case SyncDirection.Down:
						direction = "Down";
						break;
					}
					string fileName = dataTransferObject.Path;
					if (fileName != null)
					{
						string directoryName = Path.GetDirectoryName(fileName);
						string file = Path.GetFileName(fileName);
						// Names starting with "._" get a readable label. For example, "._a.txt"
						// becomes "._a.txt Extended Attributes", while "Name" keeps the raw file
						// name.
						bool isExtendedAttributeFile = file.StartsWith("._");
						ret = new Dictionary<string, object>
						{ 
							{ "Direction", direction }, 
							{ "Name", file }, 
							{ "CleanName", isExtendedAttributeFile ? string.Format("{0} Extended Attributes", file) : file }, 
							{ "File/Folder", directoryName }, 
							{ "Size", dataTransferObject.Size }, 
							{ "Bps", dataTransferObject.CurrentBps }, 
							{ "Position", dataTransferObject.CurrentPosition }, 
							{ "Complete", dataTransferObject.PercentComplete }, 
							{ "UniqueID", syncObject.UniqueIdentifier }
						};
						
					}
				}
			}
			return ret;
		}

		#endregion

		#endregion Mac service facade methods

		#region Startup

		public static void MainStartAsync()
		{
			LanveVan.Startup.MainAsyncStart();
		}

		/// <summary>
		/// Startups checks if the given user name/password combination is valid and we can connect to the server.
		/// </summary>
		/// <returns>0 = invalid 1 = ok 2 = no internet -1 = unknown exception.</returns>
		public static int VerifyUserAndPassword(string username, string password)
		{
			return LanveVan.Startup.VerifyUserAndPassword(username, password);
		}

		/// <summary>
		/// Startups connect with username and password.  Called the wrapper.
		/// </summary>
		/// <returns>if connection successful.</returns>
		public static int StartupConnectWithUsernameAndPassword(string username, string password, out short accountStatusInt16, out short accountTypeInt16)
		{
            AccountStatus accountStatus = AccountStatus.Unknown;
            AccountType accountType = AccountType.Single;
            int ret = LanveVan.Startup.VerifyAccount(username, password, out accountStatus, out accountType);
            // Both enum values are narrowed to short for the host's out parameters.
            accountStatusInt16 = (short)accountStatus;
            accountTypeInt16 = (short)accountType;
            return ret;
		}

		/// <summary>
		/// Determines whether this instance is a new client ident required.
		/// </summary>
		/// <returns>\a 1 if this instance is a new client ident required; otherwise, \a 0.</returns>
		public static int StartupIsNewClientIdentRequired()
		{
			return LanveVan.Startup.Welcome.Dialog_NeedsClientIdent ? 1 : 0;
		}

		/// <summary>
		/// Determines whether this instance should run integrity check.
		/// </summary>
		/// <returns>\a 1 if this instance should run integrity check; otherwise, \a 0.</returns>
		public static int StartupShouldRunIntegrityCheck()
		{
			return LanveVan.Startup.Welcome.Integrity ? 1 : 0;
		}

		/// <summary>
		/// Determines whether this instance should show welcome options.
		/// </summary>
		/// <returns>\a 1 if this instance should show welcome options; otherwise, \a 0.</returns>
		public static int StartupShouldShowWelcomeOptions()
		{
			return LanveVan.Startup.Welcome.Dialog_ShowOptions ? 1: 0;
		}

		/// <summary>
		/// Determines whether this instance should run pre sync.
		/// </summary>
		/// <returns>\a 1 if this instance should run pre sync; otherwise, \a 0.</returns>
		public static int StartupShouldRunPresync()
		{
			// The welcome flag is inverted: NoPreSync being set yields 0.
			return (LanveVan.Startup.Welcome.Dialog_NoPreSync) ? 0 : 1;
		}

		/// <summary>
		/// Startups verify account upgrade URL.  Called by the wrapper.
		/// </summary>
		/// <returns>The upgrade URL.</returns>
		public static string StartupVerifyAccountUpgradeUrl()
		{ 
			return LanveVan.Startup.VerifyAccountUpgradeURL();
		}

		/// <summary>
		/// Gets the welcome web portal URL.
		/// </summary>
		/// <returns>The welcome web portal URL.</returns>
		public static string StartupWelcomeWebPortalUrl()
		{
			return LanveVan.Startup.GetWelcomeWebPortalURL();
		}

		/// <summary>
		/// Startups settings URL.  Called by the wrapper.
		/// </summary>
		/// <returns>The settings URL.</returns>
		public static string StartupSettingsUrl()
		{ 
			// An empty string is returned when no welcome state exists.
			return LanveVan.Startup.Welcome != null ? LanveVan.Startup.Welcome.GetSettingsURL() : "";
		}

        /// <summary>
        /// Determines whether is a maintenance mode.
        /// </summary>
        /// <returns><c>true</c> if is a maintenance mode</returns>
        public static bool StartupMaintenanceMode()
        {
            bool isMaintenance = false;
            // Reports false both when there is no session and when there is no synchronisation
            // handler.
            if (LanveVan.Startup.UserSession != null)
            {
                if (LanveVan.Startup.UserSession.SynchronisationHandler != null)
                {
                    isMaintenance = LanveVan.Startup.UserSession.SynchronisationHandler.MaintenanceMode;
                }
            }
            return isMaintenance;
        }

        /// <summary>
        /// Gets the maintenance URL (i.e. the URL displayed on the Maintenance Mode screen).
        /// </summary>
        /// <returns>The maintenance URL.</returns>
        public static string StartupMaintenanceDetailsUrl()
        {
            // Unlike StartupSettingsUrl, this does not check Welcome for null. It must only be
            // called once startup has created it.
            return LanveVan.Startup.Welcome.MaintenanceURL();
        }

		/// <summary>
		/// Startups did finish.  Called by the wrapper once the initialisation is finished completely.
		/// </summary>
		public static void StartupDidFinish()
		{ 
			// Also assumes Welcome has been created.
			LanveVan.Startup.Welcome.Finished();
		}

		/// <summary>
		/// Notifies timer tick is completed.  Called by the wrapper.
		/// </summary>
		public static void TimerTickCompleted()
		{ 
		}
		
		/// <summary>
		/// Sets the NOSIGPIPE socket option for a given socket.
		/// </summary>
		/// <param name="socket">The socket whose NOSIGPIPE socket option should be set.</param>
		public static void SocketSetSocketOptionNOSIGPIPE(System.Net.Sockets.Socket socket)
		{
			// Only the raw socket handle is passed, so the socket must still be open when this is
			// called.
			__SocketSetSocketOptionNOSIGPIPE(socket.Handle);
		}

        public static void ShowErrorDialog(string message, bool runIntegrityCheck)
        {
            // The flag crosses to the host as a single byte, 1 or 0.
            __ShowErrorDialog(message, runIntegrityCheck ? (byte)1 : (byte)0);
        }
        
		#region Conflict Interface

		public static void AddConflict(Gardalia.Objects.Conflict conflict)
		{
			// The server path is sent with forward slashes. It is null when there is no server
			// file or the server file has no path.
			string path = conflict.ServerFile == null ? null : conflict.ServerFile.Path != null ? conflict.ServerFile.Path.Replace("\\", "/") : null;
			// When there is no server file, its name and id are sent as empty strings and its type
			// as FileType.File, so the host always receives every key. The client file must be
			// present, because its members are read without a check.
			__AddConflict(new Dictionary<string, object>
			{
				{ "identifier", conflict.ConflictID },
				{ "conflicttype", (int)conflict.Type },
				{ "clientfilename", conflict.ClientFile.Name },
				{ "clientfileid", conflict.ClientFile.Id},
				{ "clientfiletype", (int)conflict.ClientFile.Type },
				{ "clientsuggestedname", conflict.NameSuggestionClient },
				{ "clientfilepath", conflict.ClientFile.Path },
				{ "serverfilename", conflict.ServerFile == null ? "" : conflict.ServerFile.Name },
				{ "serverfileid", conflict.ServerFile == null ? "" : conflict.ServerFile.Id},
				{ "serverfiletype", (int)(conflict.ServerFile == null ? FileType.File : conflict.ServerFile.Type) },
				{ "serversuggestedname", conflict.NameSuggestionServer },
				{ "serverfilepath", path }
			});
		}

		#endregion Conflict Interface

		#endregion Startup
	}
}
