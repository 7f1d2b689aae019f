/*
 * Wraps a subclass's folder scan so that access-denied errors count as zero and any other
 * exception is logged and the scan is run once more. Subclasses supply ScanImpl and SyncScanImpl;
 * the public SyncScan and Scan entry points call them inside the same try/catch, and Log and
 * DebugLog format messages into the user session's event log.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public abstract class FolderScanBase
    {
        protected ScanContext _context;
        protected IUserSession _userSession;
        /// <summary>
        /// Recursion flag fixed at construction; SyncScan always passes it, whereas Scan takes its
        /// own flag on each call.
        /// </summary>
        protected bool _recurseSubFolders;
        protected abstract int ScanImpl(string path, GardaliaFileData parent, System.Collections.Generic.Dictionary<string, string> metaEntities, bool createAlways, bool recurseSubFolders);
        public abstract int SyncScanImpl(string path, GardaliaFileData parent, bool recurseSubFolders);
        public FolderScanBase(ScanContext context, IUserSession session, bool RecurseSubFolders)
        {
            _context = context;
            _userSession = session;
            _recurseSubFolders = RecurseSubFolders;
        }
        /// <summary>
        /// Starts as CascadeExcluded; it is protected, so subclasses can read or change it.
        /// </summary>
        protected FolderScanBase.ExclusionPolicy _exclusionPolicy = FolderScanBase.ExclusionPolicy.CascadeExcluded;
        public enum ExclusionPolicy
        {
            CascadeAlways,
						CascadeExcluded,
						DontCascade
        }
				public int SyncScan(string path, GardaliaFileData parent)
				{
						try
						{
                return SyncScanImpl(path, parent, _recurseSubFolders);
						}
						catch(UnauthorizedAccessException)
						{
								// Access denied yields a count of 0 instead of an exception, so
								// the caller sees an empty result rather than an error.
								return 0;
						}
						catch(Exception ex)
						{
								// Log the exception and retry
								Log("Caught exception while scanning: {0}. {1}, retrying a level up", path, ex.Message);
								DebugLog(ex.StackTrace);
                // The second attempt uses the same arguments and has no guard, so if it also
                // throws, the exception reaches the caller.
                return SyncScanImpl(path, parent, _recurseSubFolders);
						}
				}
				public int Scan(string path, GardaliaFileData parent, bool recurseSubFolders)
				{
						// The public overload passes no metadata entries and createAlways as
						// false.
						return Scan(path, parent, null, false, recurseSubFolders);
				}
				protected int Scan(string path, GardaliaFileData parent,
							System.Collections.Generic.Dictionary<string, string> metaEntities, bool createAlways,
						bool recurseSubFolders)
				{
						try
						{
								return ScanImpl(path, parent, metaEntities, createAlways, recurseSubFolders);
						}
						catch(UnauthorizedAccessException)
						{
								return 0;
						}
						catch(Exception ex)
						{
								// Log the exception and retry
								Log("Caught exception while scanning: {0}. {1}, retrying a level up", path, ex.Message);
								DebugLog(ex.StackTrace);
								return ScanImpl(path, parent, metaEntities, createAlways, recurseSubFolders);
						}
				}
				protected void Log(string format, params string[] args)
				{
						_userSession.LogEvent(_userSession, string.Format(format, args));
				}
				protected void DebugLog(string format, params string[] args)
				{
						_userSession.LogEvent(_userSession, string.Format(format, args));
				}
	}
}
