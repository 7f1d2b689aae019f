using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// The server asked for a file's data again. A hashed local copy is queued for upload at once;
    /// an unhashed one is logged as a contents change, which hashes and then uploads it. Nothing is
    /// sent itself.
    /// </summary>
    public class ForcedFileUploadObject : SyncObject
    {
        private readonly string _fileid;

        public ForcedFileUploadObject(IUserSession session, string fileid)
            : base(session, fileid)
        {
            _fileid = fileid;
        }

        public override SyncDirection Direction { get { return SyncDirection.Information; } }
        public override string LogName { get { return "ForcedFileUploadObject"; } }

        public override Message Message
        {
            get
            {
                GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);
                if (fd == null || fd.Deleted || !fd.IsFile || fd.Online)
                    LogEvent("No local data to upload for {0}", _fileid);
                else if (!string.IsNullOrEmpty(fd.Hash))
                    SynchronisationHandler.QueueUploadSyncItem(new FileUploadObject(_usersession, fd), fd.Backup);
                else
                    _usersession.MetadataHandler.LogChange(fd, ChangeType.Contents);
                return null;
            }
        }
    }
}
