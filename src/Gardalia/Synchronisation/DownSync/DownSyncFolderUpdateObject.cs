/*
 * Updates a folder in the down-sync direction. Each constructor passes its flags unchanged to
 * DownSyncFileUpdateObject, which does the work, while this class supplies only the folder
 * progress text, the direction and the log name.
 */
namespace Gardalia.Synchronisation.DownSync
{
	using Gardalia.Interfaces;
    using Gardalia.Objects;

	public class DownSyncFolderUpdateObject : DownSyncFileUpdateObject
	{
        private const string LOGNAME = "DownSyncFolderUpdateObject";

        public DownSyncFolderUpdateObject(IUserSession session, FileId fileid) : base(session, fileid) { }
        public DownSyncFolderUpdateObject(IUserSession session, FileId fileid, bool ForceUpdate) : base(session, fileid, ForceUpdate){}
        public DownSyncFolderUpdateObject(IUserSession session, FileId fileid, bool ForceUpdate, bool checkParent) : base(session, fileid, ForceUpdate, checkParent){}

		public override string DisplayName
		{
			get
			{
				// Callers get null rather than a formatted message until a display name exists.
				return (null == _displayname) ? null : string.Format(GetResourceString("Sync_UpdatingFolder", "Updating folder '{0}'"), _displayname);
			}
		}

		public override SyncDirection Direction
		{
			get
			{
				return SyncDirection.Down;
			}
		}

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
	}
}
