using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Tells the service how many network drives this computer backs up: IntWrapper count.
    /// </summary>
    public class UpdateClientNasCount : CompletableRequest
    {
        private readonly int _nasCount;

        public UpdateClientNasCount(IUserSession session, int nasCount)
            : base(session)
        {
            _nasCount = nasCount;
        }

        public override SyncDirection Direction { get { return SyncDirection.Information; } }
        public override string LogName { get { return "UpdateClientNasCount"; } }

        public override Message Message
        {
            get { return new Message(MessageCode.UpdateClientNasCount, new IntWrapper(_nasCount)); }
        }
    }
}
