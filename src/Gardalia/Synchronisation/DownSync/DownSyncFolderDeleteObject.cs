/*
 * Deletes a folder in the down-sync direction, taking all deletion logic from
 * DownSyncFileDeleteObject and overriding only the display text, direction and log name.
 */
namespace Gardalia.Synchronisation.DownSync
{
	using Gardalia.Interfaces;
	using Gardalia.Objects;
	
	public class DownSyncFolderDeleteObject : DownSyncFileDeleteObject
	{
        private const string LOGNAME = "DownSyncFolderDeleteObject";

		public DownSyncFolderDeleteObject(IUserSession session, FileId fileid) : base(session, fileid){}

		public override string DisplayName
		{
			get
			{
				// Null while no name is known; otherwise the name is put into the localised
				// 'Deleting folder' template.
				return (null == _displayname) ? null : string.Format(GetResourceString("Sync_DeletingFolder", "Deleting folder '{0}'"), _displayname);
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
