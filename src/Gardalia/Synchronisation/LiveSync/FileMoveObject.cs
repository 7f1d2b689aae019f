/*
 * Sends a move with the request and response handling inherited unchanged from FileRenameObject;
 * only the progress text, shown once the inherited _file is set, and the log name differ.
 */
using System;
using Gardalia.Synchronisation.LiveSync;


using Gardalia.Communications;
using Gardalia.Objects;


namespace Gardalia.Synchronisation.LiveSync
{
	public class FileMoveObject : FileRenameObject
	{
		private const string LOGNAME = "FileMoveObject";
		
		public FileMoveObject( Interfaces.IUserSession session, string fileid ) : base( session, fileid )
		{
		}
		
		public override string DisplayName
		{
			get
			{
				return ( _file != null ) ?
					String.Format( GetResourceString( "Sync_MovingFile", "Moving file '{0}'" ), _file.Name ) : null;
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
