using System.IO;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;
using File = Gardalia.Objects.File;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Uploads the data of a hashed file. UploadData announces it; the server answers HashSet when
    /// it holds data with that hash, or UploadPosition with the byte it wants next, which is sent
    /// over a data connection before UploadData is asked again. DataChanged means the bytes did not
    /// match the hash, so the file is hashed again; FileChanged, that the service holds newer data
    /// than the data id the upload started from, which is a content conflict.
    /// </summary>
    public class FileUploadObject : DataTransferObject
    {
        private const string LOGNAME = "FileUploadObject";

        protected readonly string _fileid;
        protected GardaliaFileData _filedata;
        private UploadDetails _details;
        private readonly string _displayname;

        public FileUploadObject(IUserSession session, GardaliaFileData fileData)
            : base(session, fileData.Id)
        {
            _fileid = fileData.Id;
            _filedata = fileData;
            _displayname = string.Format(GetResourceString("FileUploadObject_DisplayName", "Uploading {0}"), fileData.FileName);
        }

        public override SyncDirection Direction { get { return SyncDirection.Up; } }
        public override string DisplayName { get { return _displayname; } }
        public override string LogName { get { return LOGNAME; } }
        public override string Path { get { return _filedata.Path; } }
        public override long Size { get { return _filedata.Size; } }

        /// <summary>
        /// The file the data is read from: the cached copy, or for a backup item the file itself.
        /// </summary>
        protected virtual string SourcePath(GardaliaFileData fileData)
        {
            return fileData.FullDataPath;
        }

        protected virtual long SourceSize(GardaliaFileData fileData, string source)
        {
            return fileData.Size;
        }

        protected virtual long DataId(GardaliaFileData fileData)
        {
            return fileData.DataId;
        }

        /// <summary>
        /// Called with the stored item once the server holds its data, before it is saved.
        /// </summary>
        protected virtual void Uploaded(GardaliaFileData fileData)
        {
        }

        public override Message Message
        {
            get
            {
                if (_details == null)
                {
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if (fd == null || fd.Deleted || string.IsNullOrEmpty(fd.Hash) || !_usersession.MetadataHandler.ShouldTransfer(fd))
                    {
                        LogEvent("Nothing to upload for {0}", _fileid);
                        return null;
                    }
                    string source = SourcePath(fd);
                    if (!System.IO.File.Exists(source))
                    {
                        LogEvent("Source {0} not found", source);
                        return null;
                    }
                    _filedata = fd;
                    _details = new UploadDetails(DataId(fd), 0, SourceSize(fd, source), fd.Hash, fd.Id, fd.FullChecksum, fd.Backup);
                    Begin(0, _details.Size);
                    if (!fd.Uploading)
                    {
                        fd.Uploading = true;
                        _usersession.MetadataHandler.SaveFileData(fd);
                    }
                }
                return new Message(MessageCode.UploadData, _details);
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            UploadDetails details = _details;
            switch (msg.Code)
            {
                case MessageCode.UploadPosition:
                    UploadDetails position = new UploadDetails(msg.Data[0]);
                    details.DataId = position.DataId;
                    details.CurrentSize = position.CurrentSize;
                    if (SendData(details))
                        return false;
                    LogEvent("Upload aborted at {0}", CurrentPosition);
                    break;
                case MessageCode.HashSet:
                    DetailsRetrieved();
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if (fd != null && !fd.Deleted)
                    {
                        fd.DataId = new UploadDetails(msg.Data[0]).DataId;
                        if (msg.Data.Length > 1)
                            fd.RowVersion = (byte[])new File(msg.Data[1]).RowVersion.Clone();
                        fd.Uploading = false;
                        // A file changed since this upload began keeps its contents change.
                        // The Upload change that a collapsed log names for the cached data just
                        // sent is done too.
                        if (fd.Hash == details.Hash)
                        {
                            fd.RemoveAllChangeTypes(ChangeType.Contents);
                            if (SourcePath(fd) == fd.FullDataPath)
                                fd.RemoveAllChangeTypes(ChangeType.Upload);
                        }
                        Uploaded(fd);
                        _usersession.MetadataHandler.SaveFileData(fd);
                    }
                    _details = null;
                    Finish(true, TransferFailedReason.Unknown);
                    return true;
                case MessageCode.FileChanged:
                    // The service's data changed since the data id this upload started from: the
                    // upload stops and the clash is raised as a content conflict.
                    File serverfile = new File(msg.Data[0]);
                    GardaliaFileData clientfile = _usersession.MetadataHandler.LoadFileData(_fileid);
                    LogEvent("Data changed on the server (data id {0}, ours {1})", serverfile.DataId, details.DataId);
                    if (clientfile != null && !clientfile.Deleted)
                        AddConflict(new ConflictFile(clientfile), new ConflictFile(serverfile, clientfile.Path), ConflictType.Content, clientfile.ChangeLog);
                    break;
                case MessageCode.DataChanged:
                    LogEvent("Data no longer matches its hash, hashing again");
                    GardaliaFileData changed = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if (changed != null && !changed.Deleted)
                    {
                        changed.Hash = null;
                        _usersession.MetadataHandler.SaveFileData(changed);
                        SynchronisationHandler.QueueForHash(changed);
                    }
                    break;
                default:
                    LogEvent("Upload refused: {0}", msg.Code);
                    break;
            }
            _details = null;
            Finish(false, TransferFailedReason.Unknown);
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _details = null;
            base.TransmissionFail(reason, message, ThrowException);
        }

        /// <summary>
        /// Sends the bytes from the position the server asked for; false when an abort stopped it.
        /// </summary>
        private bool SendData(UploadDetails details)
        {
            using (Stream source = _usersession.MetadataHandler.OpenFile(_filedata, false, false, SourcePath(_filedata)))
            {
                source.Seek(details.CurrentSize, SeekOrigin.Begin);
                ThrottledStreamWrapper stream = OpenDataStream(new Message(MessageCode.UploadStream, details), ReadMode.Write);
                if (stream == null)
                    throw new TransmissionFailedException();
                Begin(details.CurrentSize, details.Size);
                try
                {
                    return Copy(source.Read, stream.Write, details.Size - details.CurrentSize, null);
                }
                finally
                {
                    stream.Close();
                    CloseDataStream();
                }
            }
        }
    }
}
