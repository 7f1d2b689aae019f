using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Sends a file's data again under a data id that the integrity check found invalid on the
    /// server.
    /// </summary>
    public class ReuploadDataObject : FileUploadObject
    {
        private readonly long _dataid;

        public ReuploadDataObject(IUserSession session, GardaliaFileData fileData, long dataId)
            : base(session, fileData)
        {
            _dataid = dataId;
        }

        public override string LogName { get { return "ReuploadDataObject"; } }

        protected override long DataId(GardaliaFileData fileData)
        {
            return _dataid;
        }
    }
}
