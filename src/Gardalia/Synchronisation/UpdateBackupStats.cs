using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Reports the size of this computer's backup and how much of it is still to be uploaded:
    /// LongWrapper total, LongWrapper remaining.
    /// </summary>
    public class UpdateBackupStats : CompletableRequest
    {
        private readonly long _total;
        private readonly long _remaining;

        public UpdateBackupStats(IUserSession session, long total, long remaining)
            : base(session)
        {
            _total = total;
            _remaining = remaining;
            IsBackup = true;
        }

        public override SyncDirection Direction { get { return SyncDirection.Information; } }
        public override string LogName { get { return "UpdateBackupStats"; } }

        public override Message Message
        {
            get { return new Message(MessageCode.UpdateBackupStats, new LongWrapper(_total), new LongWrapper(_remaining)); }
        }
    }
}
