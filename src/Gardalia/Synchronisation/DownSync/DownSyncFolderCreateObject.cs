/*
 * Creates a folder in the down-sync direction. All creation work comes from
 * DownSyncFileCreateObject; this class replaces only the progress text, the reported direction and
 * the log name.
 */
namespace Gardalia.Synchronisation.DownSync
{
	using Gardalia.Communications;
	using Gardalia.Interfaces;
	using Gardalia.Objects;

	public class DownSyncFolderCreateObject : DownSyncFileCreateObject
	{
        private const string LOGNAME = "DownSyncFolderCreateObject";

		public DownSyncFolderCreateObject(IUserSession session, FileId fileid) : base(session, fileid){}
		public DownSyncFolderCreateObject(IUserSession session, FileId fileid, bool forceUndelete) : base(session, fileid, forceUndelete){}

		public override string DisplayName
		{
			get
			{
				// Yields null until a display name has been set; otherwise the name goes into the
				// localised 'Creating folder' template, or into the English fallback text when no
				// resource is found.
				return (null == _displayname) ? null : string.Format(GetResourceString("Sync_CreatingFolder", "Creating folder '{0}'"), _displayname);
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
