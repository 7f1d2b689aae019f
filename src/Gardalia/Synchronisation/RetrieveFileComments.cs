using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Gets the comments on a file: FileId; the reply FileComments carries one FileComment each.
    /// </summary>
    public class RetrieveFileComments : CompletableRequest
    {
        private readonly GardaliaFileData _file;

        public RetrieveFileComments(IUserSession session, GardaliaFileData fileData)
            : base(session)
        {
            _file = fileData;
            Comments = new FileComment[0];
        }

        public FileComment[] Comments { get; private set; }

        public override SyncDirection Direction { get { return SyncDirection.Down; } }
        public override string LogName { get { return "RetrieveFileComments"; } }

        public override string DisplayName
        {
            get { return GetResourceString("RetrieveFileComments_DisplayName", "Getting file comments"); }
        }

        public override Message Message
        {
            get { return new Message(MessageCode.GetFileComments, new FileId(_file.Id, _file.Backup)); }
        }

        protected override bool Handle(Message msg)
        {
            if (msg.Code != MessageCode.FileComments) return false;
            FileComment[] comments = new FileComment[msg.Data.Length];
            for (int i = 0; i < comments.Length; i++)
                comments[i] = new FileComment(msg.Data[i]);
            Comments = comments;
            return true;
        }
    }
}
