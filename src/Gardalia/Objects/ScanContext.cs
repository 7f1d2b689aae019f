using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// What a long scan of folders or metadata carries along: the lock on the path it works under
    /// (interrupted when the path is wanted elsewhere), the progress dialog if any, and the pauses
    /// it makes between items, shorter while the machine is idle.
    /// </summary>
    public class ScanContext
    {
        private readonly IUserSession _session;
        private readonly int _idleDelay;
        private readonly int _busyDelay;

        public ScanContext(IPathLock pathLock, IFileProgress progress, IUserSession session, int idleDelay, int busyDelay)
        {
            PathLock = pathLock;
            FileProgress = progress;
            _session = session;
            _idleDelay = idleDelay;
            _busyDelay = busyDelay;
        }

        public ScanContext(IPathLock pathLock, IUserSession session, int idleDelay, int busyDelay)
            : this(pathLock, null, session, idleDelay, busyDelay)
        {
        }

        public IPathLock PathLock { get; private set; }
        public IFileProgress FileProgress { get; private set; }

        /// <summary>
        /// Pauses between two items for the idle or the busy delay; true when the path lock was
        /// interrupted, which also ends the pause.
        /// </summary>
        public bool Yield()
        {
            return Yield(_session != null && _session.IdleState == MachineIdleState.Idle ? _idleDelay : _busyDelay);
        }

        public bool Yield(int milliseconds)
        {
            if (PathLock.IsInterrupted) return true;
            return milliseconds > 0 && PathLock.WaitUntilInterrupted(milliseconds);
        }
    }
}
