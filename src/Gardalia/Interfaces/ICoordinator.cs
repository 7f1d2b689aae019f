using System;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Manages changes between components to ensure data integrity
    /// </summary>
    public interface ICoordinator
    {
        /// <summary>
        /// Read-only summary of the lock state across all paths.
        /// </summary>
        bool AllInterrupted { get; }

        /// <summary>
        /// The Mark, Is and Unmark calls form a set of ids. Each Mark needs a matching Unmark, or
        /// the id stays reported as in use.
        /// </summary>
        void MarkInUseId(string id);
        bool IsIdInUse(string id);
        void UnmarkInUseId(string id);
        /// <summary>
        /// Returns an IPathLock that is IDisposable. Dispose every lock returned here so the path
        /// is released.
        /// </summary>
        IPathLock CreateEmptyReaderLock();
        IPathLock LockPathForReading(string path);
        IPathLock LockPathForWriting(String path);
        /// <summary>
        /// The overload without a timeout gives the caller no time bound of its own.
        /// </summary>
        IPathLock LockPathForWriting(string path, int timeoutInMilliseconds);
        bool IsPathLockedForWriting(string path);

        /// <summary>
        /// Check if a path, or its descendants, are currently locked, and return the ids of affected paths
        /// </summary>
        PathMatch WhereIsPathInUse(string path);
        /// <summary>
        /// UnlockExactPath takes the exact path, unlike UnlockPath.
        /// </summary>
        void UnlockExactPath(string path);
        void UnlockPath(string path);


        /// <summary>
        /// Both return a bool, so callers can tell whether anything was aborted.
        /// </summary>
        bool AbortActivityForPath(string path);
        bool AbortAllActivity();
    }
}
