using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Sends one item's stored map entry and metadata, as the server asked with its control
    /// command: the item's FileId, then the two records as they are written on disk.
    /// </summary>
    public class UploadMetadataObject : SyncObject
    {
        private readonly FileId _file;
        private readonly byte[] _mapentry;
        private readonly byte[] _metadata;

        public UploadMetadataObject(IUserSession session, FileId file, byte[] mapentry, byte[] metadata)
            : base(session, file.Id)
        {
            _file = file;
            _mapentry = mapentry;
            _metadata = metadata;
        }

        public override SyncDirection Direction { get { return SyncDirection.Information; } }
        public override string LogName { get { return "UploadMetadataObject"; } }

        public override Message Message
        {
            get { return new Message(MessageCode.UploadMetadata, new byte[][] { _file.Pack(), _mapentry, _metadata }); }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            if (msg.Code != MessageCode.Success)
                LogEvent("Metadata refused: {0}", msg.Code);
            return true;
        }
    }
}
