using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Removes a comment from a file: FileId, IntWrapper comment id; Success or Error.
    /// </summary>
    public class RemoveFileComment : CompletableRequest
    {
        private readonly GardaliaFileData _file;
        private readonly int _commentId;

        public RemoveFileComment(IUserSession session, GardaliaFileData fileData, int commentId)
            : base(session)
        {
            _file = fileData;
            _commentId = commentId;
        }

        public override SyncDirection Direction { get { return SyncDirection.Up; } }
        public override string LogName { get { return "RemoveFileComment"; } }

        public override string DisplayName
        {
            get { return GetResourceString("RemoveFileComment_DisplayName", "Removing file comment"); }
        }

        public override Message Message
        {
            get { return new Message(MessageCode.RemoveFileComment, new FileId(_file.Id, _file.Backup), new IntWrapper(_commentId)); }
        }
    }
}
