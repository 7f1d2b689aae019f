using Gardalia.Communications;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Keeps an idle connection alive: a request with no payload, whatever the reply.
    /// </summary>
    public class NOOPObject : SyncObject
    {
        public NOOPObject(IUserSession session)
            : base(session, string.Empty, true)
        {
        }

        public override bool CanRequeue
        {
            get { return false; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Information; }
        }

        public override Message Message
        {
            get { return new Message(MessageCode.NOOP); }
        }

        public override string LogName
        {
            get { return "NOOPObject"; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            base.TransmissionFail(reason, message, false);
        }
    }
}
