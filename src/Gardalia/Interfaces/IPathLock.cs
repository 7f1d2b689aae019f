using System;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Dispose releases the lock. Begin and End mark the active period, and Interrupt and
    /// WaitUntilInterrupted let another thread signal the holder.
    /// </summary>
    public interface IPathLock : IDisposable
    {
        /// <summary>
        /// Is the lock engaged by the transfer thread?
        /// </summary>
        bool IsActive { get; }
        string Path { get; }
        bool IsInterrupted { get; }

        void Begin();

        bool End();

        /// <summary>
        /// Returns whether the interrupt arrived within the timeout.
        /// </summary>
        bool WaitUntilInterrupted(int millisecondTimeout);
        void Interrupt();
    }
}
