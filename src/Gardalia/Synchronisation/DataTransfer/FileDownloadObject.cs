using System;
using System.IO;
using DalnoNia;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.P2P;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Downloads a file's current data. GetDownloadDetails names the data id, size and hash; the
    /// bytes come over a data connection from the position a broken download reached, into the
    /// DownloadHandler's temporary file, which keeps the position, CRC and hash context so the
    /// next attempt resumes. Data that matches the hash replaces the cached copy. With LAN
    /// transfer on, the peers are asked first, and a peer that holds the data serves it instead
    /// (P2PDownload, on the LAN queue).
    /// </summary>
    public class FileDownloadObject : DataTransferObject
    {
        private const string LOGNAME = "FileDownloadObject";

        protected readonly string _fileid;
        protected GardaliaFileData _filedata;
        private Message _request;
        private readonly string _displayname;
        private readonly bool _askpeers;

        public FileDownloadObject(IUserSession session, GardaliaFileData fileData)
            : this(session, fileData, true)
        {
        }

        /// <summary>
        /// askPeers false fetches from the service only, as after a LAN download failed.
        /// </summary>
        public FileDownloadObject(IUserSession session, GardaliaFileData fileData, bool askPeers)
            : base(session, fileData.Id)
        {
            _fileid = fileData.Id;
            _filedata = fileData;
            _askpeers = askPeers;
            _displayname = string.Format(GetResourceString("FileDownloadObject_DisplayName", "Downloading {0}"), fileData.FileName);
        }

        public override SyncDirection Direction { get { return SyncDirection.Down; } }
        public override string DisplayName { get { return _displayname; } }
        public override string LogName { get { return LOGNAME; } }
        public override string Path { get { return _filedata.Path; } }
        public override long Size { get { return _filedata.Size; } }

        public override Message Message
        {
            get
            {
                if (_request == null)
                {
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if (fd == null || fd.Deleted || !_usersession.MetadataHandler.ShouldTransfer(fd))
                    {
                        LogEvent("Nothing to download for {0}", _fileid);
                        return null;
                    }
                    _filedata = fd;
                    Begin(0, fd.Size);
                    _request = new Message(MessageCode.GetDownloadDetails, new DownloadDetails(fd.DataId, 0, 0, string.Empty, fd.Id, fd.Backup), new LongWrapper(1));
                }
                return _request;
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            _request = null;
            bool done = false;
            // Handed to a peer: this attempt ends with the LAN download's outcome (FromPeer).
            if (msg.Code == MessageCode.DownloadDetails && FromPeer(new DownloadDetails(msg.Data[0])))
            {
                LogEvent("A LAN peer serves {0}", _fileid);
                return true;
            }
            if (msg.Code == MessageCode.DownloadDetails)
                done = Receive(new DownloadDetails(msg.Data[0]));
            else
                LogEvent("Download refused: {0}", msg.Code);
            Finish(done, TransferFailedReason.Unknown);
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _request = null;
            base.TransmissionFail(reason, message, ThrowException);
        }

        /// <summary>
        /// With LAN transfer on, asks the peers for the data; the first that holds it gets the
        /// download, on the LAN queue, and its outcome finishes this one. False when none does.
        /// </summary>
        private bool FromPeer(DownloadDetails details)
        {
            if (!_askpeers || _filedata.Backup || !_usersession.Config.EnableP2P)
                return false;
            P2PResponse response = SynchronisationHandler.SendP2PToAll(MessageCode.RequestDataInfo, details);
            if (response == null)
                return false;
            P2PDownload download = new P2PDownload(_usersession, _filedata, details, new DownloadDetails(response.Data[0]), response.Peer);
            Begin(0, details.Size);
            download.TransferFinished += (sender, didcomplete, reason) => Finish(didcomplete, reason);
            return SynchronisationHandler.QueueP2PTransfer(download, _filedata.Backup);
        }

        /// <summary>
        /// The stream the data comes from, from details.Offset on: a data connection of the
        /// service.
        /// </summary>
        protected virtual ThrottledStreamWrapper OpenSource(DownloadDetails details)
        {
            return OpenDataStream(new Message(MessageCode.DownloadDataV2, details), ReadMode.Read);
        }

        /// <summary>
        /// Fetches the data into the temporary file; true once it is in place.
        /// </summary>
        protected bool Receive(DownloadDetails details)
        {
            DetailsRetrieved();
            IDownloadHandler handler = _usersession.DownloadHandler;
            ulong partialcrc;
            long position;
            byte[] context;
            bool encrypted;
            handler.GetPartialDetails(_filedata, details.DataId, out partialcrc, out position, out context, out encrypted);

            HashCalculator hash = new HashCalculator();
            hash.StartSHA256();
            uint crc = (uint)partialcrc;
            if (position == 0 || position > details.Size || !hash.SetContext(context))
            {
                if (position > 0)
                    handler.RetryDownload(_filedata, details.DataId);
                position = 0;
                crc = CrcCalculator.ChecksumStart();
            }

            string tmppath = handler.GetTempDownloadPath(_filedata, details.DataId);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tmppath));
            details.Offset = position;
            bool whole = false;
            using (FileStream output = new FileStream(tmppath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                output.SetLength(position);
                output.Seek(position, SeekOrigin.Begin);
                ThrottledStreamWrapper stream = OpenSource(details);
                if (stream == null)
                    throw new TransmissionFailedException();
                Begin(position, details.Size);
                try
                {
                    whole = Copy(stream.Read, output.Write, details.Size - position, (buffer, count) =>
                    {
                        hash.UpdateSHA256(buffer, 0, count);
                        crc = CrcCalculator.GetCrcValue(crc, 0, buffer, (uint)count);
                    });
                }
                finally
                {
                    stream.Close();
                    CloseDataStream();
                    output.Flush();
                    // What arrived is kept with the hash state, so the next attempt resumes.
                    byte[] partialhash;
                    if (!whole && hash.GetContext(out partialhash))
                        handler.SetPartialDetails(_filedata, details.DataId, crc, CurrentPosition, partialhash, false);
                }
            }
            if (!whole)
            {
                hash.AbortSHA256();
                return false;
            }

            if (!string.Equals(hash.FinishSHA256(), details.Hash, StringComparison.OrdinalIgnoreCase))
            {
                LogEvent("Downloaded data does not match hash {0}", details.Hash);
                handler.RetryDownload(_filedata, details.DataId);
                return false;
            }
            handler.MoveFileToLive(_filedata, details.DataId, false);

            GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);
            if (fd != null && !fd.Deleted)
            {
                fd.Hash = details.Hash;
                fd.FullChecksum = crc;
                fd.Size = details.Size;
                _usersession.MetadataHandler.SetDownloadState(fd, false, false, details.DataId);
            }
            return true;
        }
    }
}
