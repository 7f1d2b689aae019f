/*
 * Folder form of FileCreateObject: only the display text and the log name differ from the base.
 */
using System;

namespace Gardalia.Synchronisation.LiveSync
{
	public class FolderCreateObject : FileCreateObject
	{
		#region Fields

		private const string LOGNAME = "FolderCreateObject";

		#endregion


		#region Constructor

		public FolderCreateObject(Interfaces.IUserSession session, string fileid)
			: base(session, fileid)
		{
		}

		#endregion


		#region Properties

		public override string DisplayName
		{
			get 
			{
				// DisplayName returns null until the inherited _file has been set.
				return _file != null 
					? String.Format(GetResourceString("Sync_CreatingFolder", "Creating folder '{0}'"), _file.Name)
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
