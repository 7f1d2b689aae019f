using System;
using System.Net.Sockets;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Fetches a file's data from a LAN peer that answered DataAvailable, on the LAN queue: the
    /// peer's stream (DownloadData) is stored exactly as FileDownloadObject stores the service's
    /// data, and kept only when its SHA-256 matches. When the peer fails, the service download
    /// is queued instead.
    /// </summary>
    public class P2PDownload : FileDownloadObject, IDirectTransferObject
    {
        private readonly DownloadDetails _details;
        private readonly DownloadDetails _peerdetails;
        private readonly PeerInfo _peer;

        /// <param name="details">The service's details of the data.</param>
        /// <param name="peerDetails">The peer's answer, naming the item it holds the data under.</param>
        public P2PDownload(IUserSession session, GardaliaFileData fileData, DownloadDetails details, DownloadDetails peerDetails, PeerInfo peer)
            : base(session, fileData, false)
        {
            _details = details;
            _peerdetails = peerDetails;
            _peer = peer;
        }

        public string PeerName { get { return _peer.Label; } }
        public override string LogName { get { return "P2PDownload"; } }
        public override long Size { get { return _details.Size; } }

        protected override ThrottledStreamWrapper OpenSource(DownloadDetails details)
        {
            _peerdetails.Offset = details.Offset;
            Socket socket = SynchronisationHandler.RequestP2PDataStream(MessageCode.DownloadData, _peer, _peerdetails);
            return socket == null ? null : new ThrottledStreamWrapper(new NetworkStream(socket, true), 0);
        }

        public bool Send()
        {
            bool done = false;
            GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);
            if (fd == null || fd.Deleted)
                return false;
            // Another download of the same item may have brought the data meanwhile.
            if (fd.DataId == _details.DataId)
                return true;
            _filedata = fd;
            try
            {
                Begin(0, _details.Size);
                done = Receive(_details);
            }
            catch (Exception e)
            {
                LogEvent("LAN download from {0} failed: {1}", PeerName, e.Message);
            }
            Finish(done, TransferFailedReason.Unknown);
            if (!done)
                SynchronisationHandler.QueueDownloadSyncItem(new FileDownloadObject(_usersession, fd, false), fd.Backup);
            return done;
        }
    }
}
