using System;
using Gardalia.Synchronisation.LiveSync;


using Gardalia.Communications;
using Gardalia.Objects;


namespace Gardalia.Synchronisation.LiveSync
{
	/// <summary>
	/// Sends a local deletion to the server; items never synced are dropped locally without
	/// contacting the server.
	/// </summary>
	public class FileDeleteObject : SyncObject
	{
		private const string LOGNAME = "FileDeleteObject";
		
		#region Members
		
		private string _fileid;		
		private Message _message;
		private File _file;
		
		#endregion
		
		#region Public Properties
		public FileDeleteObject( Interfaces.IUserSession session, string fileid ) : base( session, fileid )
		{
			_fileid = fileid;
		}
		
		public override Message	Message
		{
			get
			{
				if( _message == null )
				{
					GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData( _fileid );
					if( filedata == null ) return null;
					
					_file = BuildFileItem( filedata );
					// Only items marked deleted locally are sent; a live item means the deletion
					// was undone.
					if( _file == null || _file.DeletedDate == DateTime.MinValue ) return null;
					
					// Created locally but never synced, so the server has nothing to delete.
					if( !filedata.IsSynced && filedata.ChangeLogContains( ChangeType.Create ) )
					{
						FileDeleted();
						_file =null;
						return null;
					}
					
					_message = new Message( MessageCode.DeleteFile, new Interfaces.ITransmittable[]{ _file } );
				}
				return _message;
			}
		}
		
		public override string DisplayName
		{
			get
			{
				return ( _file != null ) ?
					String.Format( GetResourceString( "Sync_DeletingFile", "Deleting file '{0}'" ), _file.Name ) : null;
			}
		}

		public override SyncDirection	Direction
		{
			get
			{
				return ( IsBackup ) ? SyncDirection.BackupDown : SyncDirection.LiveDown ;
			}
		}

		public override string LogName
		{
			get
			{
				return LOGNAME;
			}
		}
		#endregion
		#region Public Methods		
		/// <summary>
		/// Highest level handler for the completion of a file transmission. Processes any errors and handles the download if applicable. 
		/// </summary>
		/// <param name="msg">Response to the request message</param>
		public override bool TransmissionComplete( Message msg )
		{
			base.TransmissionComplete(msg);
			switch( msg.Code )
			{
			case MessageCode.FileDeleted:
				FileDeleted(); break;
			case MessageCode.FileChanged:
				return FileChanged( msg );
			default: 
				_message = null; 
				LogEvent( msg ); ReQueue(); break;
			}
			
			return true;
		}
		
		///<summary>
		/// Invoked when a transfer fails, allows the object to interrupt the dispatch cycle in order to requeue.
		/// <param name="reason">Reason for failure</param>
		/// <param name="message">Failure description</param>
		/// </summary>
		public override void TransmissionFail( FailureReason reason, string message )
		{
			_message=null;
			base.TransmissionFail( reason,message );
		}
		#endregion
		#region Private Methods
		private bool FileChanged( Message msg )
		{	
			LogEvent( "FileChanged() - {0}", _fileid );

			// Download new details
			File serverfile = ( msg.Data.Length > 0 ) ? new File( msg.Data[ 0 ] ) : null;
			
			// If the id on the client matches the id on the server the Change Log was processed by another client and this set of changes is a duplicate
			// Lower the local clients RowVersion so it will still be able to update changes, bug?
			if( serverfile != null && GardaliaFileData.RowVersionsMatch(serverfile.RowVersion, _file.RowVersion)) 
			{
				LogEvent( "Rowversions match, must be a duplicate, lowering client rowversion" );
				GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(_file.Id );
				for( int i = filedata.RowVersion.Length - 1; i >= 0; i -- ) if(filedata.RowVersion[i] > 0) filedata.RowVersion[i] --;
				_usersession.MetadataHandler.SaveFileData(filedata);
			}

			SyncObject sync = new DownSync.DownSyncFileUpdateObject( _usersession, new FileId( _fileid, IsBackup ) );
			
            // Without server details the downsync job is transmitted on its own to fetch them.
            if( serverfile == null || !Morph( sync,  new Message( MessageCode.FileDetails, serverfile ) ) )
				Transmit( new SyncItem(sync) );
			
			return true;
		}
		
		private void FileDeleted()
		{
			LogEvent( "FileDeleted() id {0}. Name \"{1}\"", _file.Id, _file.Name );
			
			// Release open file handeles related to this item
			_usersession.FileSystem.ReleaseUnusedFiles();

			_usersession.SynchronisationHandler.AbortTransfer( _fileid, null, false );
			// Delete local metadata
			_usersession.MetadataHandler.DeleteFileMetaData( _fileid, true ); // Depth First
		}
		#endregion
	} 
}
