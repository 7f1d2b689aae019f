using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Uploads a file queued from outside the drive: the data is read from the path its Upload
    /// change names, and once the server holds it the change is cleared and, when asked, the
    /// original removed.
    /// </summary>
    public class DirectUploadObject : FileUploadObject
    {
        public DirectUploadObject(IUserSession session, GardaliaFileData fileData)
            : base(session, fileData)
        {
        }

        public override string LogName { get { return "DirectUploadObject"; } }

        protected override string SourcePath(GardaliaFileData fileData)
        {
            Change upload = fileData.FindFirstChangeType(ChangeType.Upload);
            return upload != null ? upload.OldName : fileData.FullDataPath;
        }

        protected override long SourceSize(GardaliaFileData fileData, string source)
        {
            return new FileInfo(source).Length;
        }

        protected override void Uploaded(GardaliaFileData fileData)
        {
            Change upload = fileData.FindFirstChangeType(ChangeType.Upload);
            fileData.RemoveAllChangeTypes(ChangeType.Upload);
            // The change carries the deleteOriginals choice as "True" or "False".
            if (upload != null && upload.OldParentId == bool.TrueString && System.IO.File.Exists(upload.OldName))
                System.IO.File.Delete(upload.OldName);
        }
    }
}
