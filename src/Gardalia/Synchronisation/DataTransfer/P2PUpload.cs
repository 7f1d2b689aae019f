using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Serves a file's data to a LAN peer that asked for it with DownloadData: the cached copy,
    /// from the offset the request names, written to the peer's stream. Only a local copy of the
    /// requested data id is served.
    /// </summary>
    public class P2PUpload : DataTransferObject, IDirectTransferObject
    {
        private readonly DownloadDetails _details;
        private readonly Stream _stream;
        private readonly PeerInfo _peer;
        private readonly GardaliaFileData _filedata;

        public P2PUpload(IUserSession session, byte[][] data, string fileId, Stream stream, PeerInfo peer)
            : base(session, fileId)
        {
            _details = new DownloadDetails(data[0]);
            _stream = stream;
            _peer = peer;
            _filedata = session.MetadataHandler.LoadFileData(fileId);
        }

        public string ID { get { return UniqueIdentifier; } }
        public string PeerName { get { return _peer.Label; } }
        public override SyncDirection Direction { get { return SyncDirection.Up; } }
        public override string LogName { get { return "P2PUpload"; } }
        public override string Path { get { return _filedata != null ? _filedata.Path : string.Empty; } }
        public override long Size { get { return _filedata != null ? _filedata.Size : 0; } }

        public bool Send()
        {
            GardaliaFileData fd = _filedata;
            if (fd == null || fd.Deleted || fd.Online || fd.DataId != _details.DataId || _details.Offset > fd.Size)
            {
                LogEvent("Not serving {0} to {1}", UniqueIdentifier, PeerName);
                return false;
            }
            Begin(_details.Offset, fd.Size);
            bool whole;
            using (Stream source = _usersession.MetadataHandler.OpenFile(fd, false, false))
            {
                source.Seek(_details.Offset, SeekOrigin.Begin);
                whole = Copy(source.Read, _stream.Write, fd.Size - _details.Offset, null);
            }
            _stream.Flush();
            Finish(whole, TransferFailedReason.Unknown);
            return whole;
        }
    }
}
