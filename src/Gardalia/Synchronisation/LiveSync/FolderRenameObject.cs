/*
 * Folder rename reuses the UpdateFileDetails request and reply handling of FileRenameObject; only
 * the display text and the log name differ.
 */
using System;

namespace Gardalia.Synchronisation.LiveSync
{
	public class FolderRenameObject : FileRenameObject
	{
		#region Fields

		private const string LOGNAME = "FolderRenameObject";

		#endregion


		#region Constructors

		public FolderRenameObject(Interfaces.IUserSession session, string fileid)
			: base(session, fileid)
		{
		}

		#endregion


		#region Properties

		public override string DisplayName
		{
			get 
			{
				// DisplayName returns null until the base Message getter has built _file.
				return _file != null
					? String.Format(GetResourceString("Sync_RenamingFolder", "Renaming folder '{0}'"), _file.Name)
					: null;
			}
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}
		#endregion
	}
}
