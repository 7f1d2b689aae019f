using System.Threading;

namespace Gardalia.Objects.Threading
{
    /// <summary>
    /// An event that threads wait on. With one argument it stays signalled until Reset (the pause
    /// switches of the queues); with autoReset it lets one waiter through per Set.
    /// </summary>
    public class WaitObject : EventWaitHandle
    {
        public WaitObject(bool initialState)
            : this(initialState, false)
        {
        }

        public WaitObject(bool initialState, bool autoReset)
            : base(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset)
        {
        }

        /// <summary>
        /// A named event, which other processes of the user can open; global puts the name in the
        /// machine-wide namespace.
        /// </summary>
        public WaitObject(bool initialState, bool autoReset, string name, bool global)
            : base(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset, (global ? "Global\\" : string.Empty) + name)
        {
        }

        /// <summary>
        /// Whether the event is signalled; for a manual-reset event, without changing it.
        /// </summary>
        public bool IsSet
        {
            get { return WaitOne(0); }
        }
    }
}
