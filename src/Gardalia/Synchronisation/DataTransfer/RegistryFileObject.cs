using System.Collections;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Sends the client's settings, as the server asked with its control command; the server
    /// answers Success.
    /// </summary>
    public class RegistryFileObject : SyncObject
    {
        private readonly Hashtable _settings;

        public RegistryFileObject(IUserSession session, Hashtable settings)
            : base(session)
        {
            _settings = settings;
        }

        public override SyncDirection Direction { get { return SyncDirection.Information; } }
        public override string LogName { get { return "RegistryFileObject"; } }

        public override Message Message
        {
            get { return new Message(MessageCode.UploadRegistry, new RegistryHastable(_settings)); }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            if (msg.Code != MessageCode.Success)
                LogEvent("Settings refused: {0}", msg.Code);
            return true;
        }
    }
}
